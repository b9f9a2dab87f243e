/*
 * Provides temporary files as streams, either empty or as a seekable copy of a stream that cannot
 * seek, and returns a handle that closes the stream and deletes the file when disposed.
 */
using System;
using System.IO;

namespace CaltaBex.Documents
{
    internal static class TempStreamHelper
    {
        internal static IDisposable OpenTempStream(out Stream stream)
        {
            string file = Path.GetTempFileName();
            stream = File.Open(file, FileMode.OpenOrCreate, FileAccess.ReadWrite);

            return new FileContext(file, stream);
        }

        /// <summary>
        /// Returns null when the stream can already seek, leaving it unchanged. Otherwise it copies
        /// what remains of the stream into a temp file, replaces the caller's reference with that
        /// file, and rewinds it to position 0.
        /// </summary>
        internal static IDisposable EnsureSeekable(ref Stream stream)
        {
            if (stream.CanSeek)
                return null;

            string file = Path.GetTempFileName();
            var fileStream = File.Open(file, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            stream.CopyTo(fileStream);

            stream = fileStream;
            stream.Position = 0;

            return new FileContext(file, stream);
        }

        private class FileContext : IDisposable
        {
            private readonly string _file;
            private readonly Stream _fileStream;

            public FileContext(string file, Stream fileStream)
            {
                _file = file;
                _fileStream = fileStream;
            }

            /// <summary>
            /// Closes the stream before deleting the file, so the file is no longer held open by
            /// this stream when it is deleted.
            /// </summary>
            public void Dispose()
            {
                _fileStream.Dispose();
                File.Delete(_file);
            }
        }
    }
}
