/*
 * Packs data into a one-entry ZIP archive and unpacks such archives. Both byte-array and
 * MemoryStream Zip overloads end in the Stream overload, which writes to output. Unzip returns the
 * single entry's bytes for ZIP-prefixed input and the input unchanged otherwise.
 */
namespace CaltaBex.Server {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;

    static class ZipTools {
        internal static byte[] Zip(this byte[] data, string name) {
            MemoryStream stream = Zip(new MemoryStream(data), name);
            return stream.ToArray();
        }

        internal static MemoryStream Zip(this MemoryStream stream, string name) {
            MemoryStream result = new MemoryStream();
            Zip(stream, name, result);
            // Rewinds so the caller reads the archive from its start.
            result.Seek(0, SeekOrigin.Begin);
            return result;
        }

        internal static void Zip(this Stream stream, string name, Stream output) {
            // For non-seekable output, the archive is built in a seekable MemoryStream first, then
            // copied across.
            if (!output.CanSeek) {
                // buffer data to memory stream
                using (var tempStream = new MemoryStream()) {
                    stream.Zip(name, tempStream);
                    tempStream.Position = 0;
                    tempStream.CopyTo(output);
                }
                return;
            }

            using (ZipArchive archive = new ZipArchive(output, ZipArchiveMode.Create, true)) {
                // The entry is named name plus ".xml", so "doc" gives "doc.xml". The input is
                // copied from its current position.
                var entry = archive.CreateEntry(name + ".xml");
                using (var entryOutput = entry.Open()) {
                    stream.CopyTo(entryOutput);
                }
            }
            output.Flush();
        }

        internal static byte[] Unzip(this byte[] data) {
            //test for zip header 50-4B
            if (data.Length > 1 && data[0] == 0x50 && data[1] == 0x4B) {
                try {
                    using (ZipArchive archive = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read)) {
                        // This throw is inside the try, so the caller gets it as the inner
                        // exception of the generic one below.
                        if (archive.Entries.Count != 1)
                            throw new InvalidOperationException("Unable to extract resource from zip file. Zip file must contain only one file.");
                        MemoryStream result = new MemoryStream();
                        using (Stream entry = archive.Entries[0].Open()) {
                            entry.CopyTo(result);
                        }
                        result.Flush();
                        result.Close();
                        return result.ToArray();
                    }
                } catch (Exception ex) {
                    throw new InvalidOperationException("Unable to extract resource from zip file.", ex);
                }
            }
    
            // Non-ZIP data, or data shorter than two bytes, is returned as the same array.
            return data;
        }
    }
}
