/*
 * Downloads one vehicle or driver file from the server and writes it under the destination folder.
 * The two public overloads each supply a log label, a fetch delegate and a subfolder, either the
 * shared "files" folder or a per-type one. The private RequestFile fetches the file and may expand
 * a zipped driver file into its entries. It writes each entry that stays inside the target folder
 * and reports whether every entry was written and found afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Common.Logging;
using TachoShareAgent.Model;
using TachoShareLibrary;
using System.Threading.Tasks;
using NodaTime;
using Type = TachoShareAgent.Model.Type;

namespace TachoShareAgent.Service
{
    public class FileService : IFileService
    {
        const string DRIVERS_FOLDER_NAME = "drivers",
            VEHICLES_FOLDER_NAME = "vehicles",
            FILES_FOLDER_NAME = "files";

        ITachoShareClient tachoShareClient;
        IDefaultFileSystem fileSystemService;
        FileFormat fileFormat;
        string destinationFolder;
        bool unzipDriverFiles, storeFilesInOneFolder;
        ILog logger;

        /// <summary>
        /// Uses DefaultFileSystem as the file-system wrapper.
        /// </summary>
        public FileService(ITachoShareClient tachoShareClient, FileFormat fileFormat, string destinationFolder,
            bool unzipDriverFiles, bool storeFilesInOneFolder, ILogFactory logFactory) :
            this(tachoShareClient, fileFormat, destinationFolder, unzipDriverFiles, storeFilesInOneFolder, logFactory, new DefaultFileSystem())
        { }

        public FileService(ITachoShareClient client, FileFormat fileFormat, string destinationFolder, bool unzipDriverFiles,
            bool storeFilesInOneFolder, ILogFactory logFactory, IDefaultFileSystem fsWrapper)
        {
            tachoShareClient = client;
            fileSystemService = fsWrapper;
            logger = logFactory.GetTypeLogger<FileService>();
            this.fileFormat = fileFormat;
            this.unzipDriverFiles = unzipDriverFiles;
            this.storeFilesInOneFolder = storeFilesInOneFolder;
            this.destinationFolder = destinationFolder;
        }

        public Task<bool> RequestFile(string vin, LocalDate? from, LocalDate to)
        {
            return RequestFile(vin,
                async fileFormat => await tachoShareClient.GetVehicleFile(vin, from, to, fileFormat),
                storeFilesInOneFolder ? FILES_FOLDER_NAME : VEHICLES_FOLDER_NAME,
                Type.Vehicle);
        }

        public Task<bool> RequestFile(string cardNumber, byte countryCode, LocalDate? from, LocalDate to)
        {
            // The label is the card number followed by the country code in brackets, formatted
            // with ByteHexConverter.Write. It is used only in log messages.
            string item = string.Format("{0}[{1}]", cardNumber, ByteHexConverter.Write(countryCode));
            return RequestFile(item,
                async fileFormat => await tachoShareClient.GetDriverFile(cardNumber, countryCode, from, to, fileFormat),
                storeFilesInOneFolder ? FILES_FOLDER_NAME : DRIVERS_FOLDER_NAME,
                Type.Driver);
        }

        /// <summary>
        /// Returns false on no content, on a skipped entry, on a missing written file or on most
        /// exceptions. MixedGenerationException is logged and rethrown to the caller.
        /// </summary>
        private async Task<bool> RequestFile(string item, Func<FileFormat, Task<ExportableTachoFile>> getFile, string subFolder, Type type)
        {
            // An empty file name makes PathCombine yield the folder path itself. This path is
            // created before the try, so a failure to create it propagates.
            var targetFolder = fileSystemService.PathCombine(destinationFolder, subFolder, "");
            CreateDirectoryIfNotExists(targetFolder);

            try
            {
                // The configured fileFormat field is passed to the delegate, whose parameter
                // shares its name.
                ExportableTachoFile file = await getFile(fileFormat);

                if (file == null)
                {
                    logger.WarnFormat("No Content for {0}", item);
                    return false;
                }

                var files = new List<ExportableTachoFile>() { file };

                // Expansion happens only for driver files, only when unzipping is enabled and only
                // when the data is detected as zip. The archive's entries then replace the single
                // file.
                if (type.Equals(Type.Driver) && unzipDriverFiles && CompressionUtils.IsZipCompressedData(file.data))
                {
                    files = CompressionUtils.DeCompressZipDataAsTachoFiles(file.data);
                }

                var allOperationResult = true;

                foreach (var tachoFile in files)
                {
                    var filePath = fileSystemService.PathCombine(destinationFolder, subFolder, tachoFile.name);
                    // Entry names come from the server or from the archive. A name such as "../x"
                    // that resolves outside the target folder is skipped and marks the result
                    // false.
                    if (!IsInsideFolder(targetFolder, filePath))
                    {
                        logger.WarnFormat("Skipping file '{0}' of {1}: it resolves outside of the target folder", tachoFile.name, item);
                        allOperationResult = false;
                        continue;
                    }

                    fileSystemService.WriteAllBytes(filePath, tachoFile.data);

                    // The &= keeps the result true only if every written file exists.
                    allOperationResult &= fileSystemService.FileExists(filePath);
                }

                return allOperationResult;
            }
            catch (MixedGenerationException ex)
            {
                LogException(item, ex);
                throw;
            }
            catch (Exception ex)
            {
                LogException(item, ex);
                return false;
            }
        }

        /// <summary>
        /// Logs the server's formatted response when ServerResponseException.Format gives one.
        /// Otherwise it logs the exception itself.
        /// </summary>
        private void LogException(string item, Exception exc)
        {
            string formatted = ServerResponseException.Format(exc);
            if (formatted != null)
            {
                logger.ErrorFormat("Skipping '{0}' as server response: {1}", item, formatted);
            }
            else
            {
                logger.ErrorFormat("Skipping '{0}' because of exception", exc, item);
            }
        }

        /// <summary>
        /// Both paths are normalized with GetFullPath. A trailing separator is added so that, for
        /// example, "out/drivers2/a" is not taken as inside "out/drivers". The comparison ignores
        /// case.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            var fullFolder = Path.GetFullPath(folder);
            if (!fullFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                fullFolder += Path.DirectorySeparatorChar;
            }

            return Path.GetFullPath(path).StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Creation goes through Directory directly rather than the injected wrapper, while the
        /// existence check uses the wrapper.
        /// </summary>
        private void CreateDirectoryIfNotExists(string destinationFolder)
        {
            if (!fileSystemService.FolderExists(destinationFolder))
            {
                Directory.CreateDirectory(destinationFolder);
            }
        }
    }
}
