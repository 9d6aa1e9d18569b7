/*
 * Detects ZIP and gzip payloads by their leading signature bytes and unpacks them in memory. Gzip
 * data decompresses to a single array, while a ZIP archive yields one array per entry, either bare
 * or wrapped together with the entry's file name as an ExportableTachoFile. Each decompressor
 * assumes its own format, so the Is... checks decide which one to call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using TachoShareAgent.Model;

namespace TachoShareAgent
{
    public class CompressionUtils
    {

        /// <summary>
        /// Both signatures are compared with values read by BitConverter, which uses the machine's
        /// byte order, so these constants match the file's leading bytes on little-endian machines.
        /// </summary>
        private const int ZIP_HEADER_BYTES = 0x04034b50;
        private const UInt16 GZIP_HEADER_BYTES = 0x8b1f;


        public static bool IsZipCompressedData(byte[] data)
        {
            // The length check keeps BitConverter from throwing on short arrays, so an empty or
            // three-byte array is simply reported as not ZIP.
            return data.Length >= 4 && BitConverter.ToInt32(data, 0) == ZIP_HEADER_BYTES;
        }

        public static bool IsGZipCompressedData(byte[] data)
        {
            return data.Length >= 2 && BitConverter.ToUInt16(data, 0) == GZIP_HEADER_BYTES;
        }

        public static bool IsCompressedData(byte[] data)
        {
            return IsZipCompressedData(data)
                || IsGZipCompressedData(data);
        }

        /// <summary>
        /// The whole result is held in memory, and data that is not valid gzip makes GZipStream
        /// throw during the copy.
        /// </summary>
        public static byte[] DeCompressGzipData(byte[] compressedData)
        {
            using (var originalStream = new MemoryStream(compressedData))
            {
                using (var decompressionStream = new GZipStream(originalStream, CompressionMode.Decompress))
                {
                    using (var decompressedData = new MemoryStream())
                    {
                        decompressionStream.CopyTo(decompressedData);
                        return decompressedData.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Entries are read in archive order and each becomes its own array; entry names are
        /// dropped here, while the method below keeps them.
        /// </summary>
        public static List<byte[]> DeCompressZipData(byte[] compressedData)
        {
            List<byte[]> unzipped = new List<byte[]>();
            using (var compressedStream = new MemoryStream(compressedData))
            {
                using (var zipStream = new ZipArchive(compressedStream))
                {
                    foreach (var entry in zipStream.Entries)
                    {
                        using (var fileStream = entry.Open())
                        {
                            using (var unzippedMs = new MemoryStream())
                            {
                                fileStream.CopyTo(unzippedMs);
                                unzipped.Add(unzippedMs.ToArray());
                            }
                        }
                    }
                }
            }
            return unzipped;
        }

        public static List<ExportableTachoFile> DeCompressZipDataAsTachoFiles(byte[] compressedData)
        {
            List<ExportableTachoFile> unzipped = new List<ExportableTachoFile>();
            using (var compressedStream = new MemoryStream(compressedData))
            {
                using (var zipStream = new ZipArchive(compressedStream))
                {
                    foreach (var entry in zipStream.Entries)
                    {
                        using (var fileStream = entry.Open())
                        {
                            using (var unzippedMs = new MemoryStream())
                            {
                                fileStream.CopyTo(unzippedMs);
                                ExportableTachoFile file = new ExportableTachoFile();
                                // ZipArchiveEntry.Name is the file name without its folder path,
                                // so entries from different folders can end up with the same name.
                                file.name = entry.Name;
                                file.data = unzippedMs.ToArray();
                                unzipped.Add(file);
                            }
                        }
                    }
                }
            }
            return unzipped;
        }

    }
}
