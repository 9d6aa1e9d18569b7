/*
 * Forwards file and folder existence checks, three-part path joining and whole-file byte writes
 * straight to System.IO, so callers can depend on IDefaultFileSystem instead of static calls.
 */
using System.IO;

namespace TachoShareAgent.Service
{
    public sealed class DefaultFileSystem : IDefaultFileSystem
    {
        public bool FileExists(string fileName)
        {
            return File.Exists(fileName);
        }

        public bool FolderExists(string folderName)
        {
            return Directory.Exists(folderName);
        }

        public string PathCombine(string firstPath, string subfolder, string secondPath)
        {
            return Path.Combine(firstPath, subfolder, secondPath);
        }

        public void WriteAllBytes(string path, byte[] data)
        {
            File.WriteAllBytes(path, data);
        }
    }
}
