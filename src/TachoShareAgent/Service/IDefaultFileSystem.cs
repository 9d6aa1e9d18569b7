/*
 * Wraps the few file-system operations FileService needs, so they can be replaced, for example in
 * tests.
 */
using System;
using TachoShareLibrary;

namespace TachoShareAgent.Service
{
    public interface IDefaultFileSystem
    {
        void WriteAllBytes(String path, Byte[] data);

        Boolean FileExists(String fileName);

        Boolean FolderExists(String folderName);

        String PathCombine(String folder, String subfolder, String fileName);
    }
}
