/*
 * Maps a table that records a document id, a version and an expiration date, and creates its
 * schema once if the table is new. Unlike the document status table, no index is created here.
 * TempStreamHelper gives callers a read-write stream backed by a temporary file, together with a
 * handle whose Dispose closes the stream and deletes the file. EnsureSeekable applies the same
 * approach only when the given stream cannot seek, swapping the caller's stream for the temporary
 * copy.
 */
using System;
using System.Collections.Generic;
using CaltaBex.Common;
using CaltaBex.Esent;
using CaltaBex.Esent.Column;
using CaltaBex.Esent.Impl;
using Newtonsoft.Json.Linq;
using System.IO;

namespace CaltaBex.Documents {
    [MapTable(TableName)]
    sealed class TempDocumentInfo {
        public const string TableName     = "$tempdocumentinfo";

        [Text("documentid")] public string   DocumentId         {get;set;}
        [Int("documentversion")] public int      DocumentVersion    {get;set;}
        [Datetime("expirationdate")] public DateTime ExpirationDate     {get;set;}

        [MapCtor("documentid, documentversion, expirationdate")]
        public TempDocumentInfo(string documentId, int documentVersion, DateTime expirationDate) {
            this.DocumentId = documentId;
            this.DocumentVersion = documentVersion;
            this.ExpirationDate = expirationDate;
        }

        public static void CreateTable(IConnection con) {
            using (var table = con.OpenSchema(TableName)) {
                if (!table.IsNew)
                    return;
                using(table) {
                    table.CreateColumn(new ColumnDefinition("documentid", ColumnType.Text) {
                        IsNotNull = true
                    });
                    // This column is the only one of the three created without the not-null flag.
                    table.CreateColumn(new ColumnDefinition("documentversion", ColumnType.Int32));
                    table.CreateColumn(new ColumnDefinition("expirationdate", ColumnType.DateTime) {
                        IsNotNull = true
                    });
                }
            }
        }        
    }

    static class TempStreamHelper {
        class FileContext : IDisposable {
            readonly string _file;
            readonly Stream _fileStream;

            public FileContext(string file, Stream fileStream) {
                _file = file;
                _fileStream = fileStream;
            }

            /// <summary>
            /// The stream is closed before the file is deleted, because Windows refuses to delete a
            /// file that is still open.
            /// </summary>
            public void Dispose() {
                _fileStream.Dispose();
                File.Delete(_file);
            }
        }
 
        internal static IDisposable OpenTempStream(out Stream stream) {
            // GetTempFileName already creates an empty file, so OpenOrCreate opens that existing
            // file.
            var filename = System.IO.Path.GetTempFileName();
            stream = File.Open(filename, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            // The caller must dispose the returned handle; disposing only the stream leaves the
            // temporary file on disk.
            return new FileContext(filename, stream);
        }

        internal static IDisposable EnsureSeekable(ref Stream stream) {
            if(stream.CanSeek)
                return null;
            var filename = System.IO.Path.GetTempFileName();
            var fs = File.Open(filename, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            // Copies from the original stream's current position to its end. The original is not
            // disposed here and stays the caller's responsibility.
            stream.CopyTo(fs);
            stream = fs;
            // Rewinds the copy so that reading starts at its first byte.
            stream.Position = 0;
            return new FileContext(filename, stream);
        }
    }
}
