/*
 * Maps a table that pairs a document id with an expiration date, and builds that table's schema
 * once. CreateTable returns at once if the schema already exists; otherwise it adds two non-null
 * columns and a unique index on the document id, so each document can have at most one expiration
 * row.
 */
using System;
using CaltaBex.Esent;
using CaltaBex.Esent.Column;
using CaltaBex.Common;

namespace CaltaBex.Documents {
    [MapTable(TableName)]
    sealed class DocumentStatusRecord {
        public const string TableName         = "documentstatus";
        public const string IdIndexName       = "ixid";

        [Text("documentid")] public string   DocumentId     {get;set;}
        [Datetime("expirationdate")] public DateTime ExpirationDate {get;set;}

        /// <summary>
        /// The column list names the columns in the same order as the constructor's parameters.
        /// </summary>
        [MapCtor("documentid, expirationdate")]
        public DocumentStatusRecord(string documentId, DateTime expirationDate) {
            this.DocumentId = documentId;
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
                    table.CreateColumn(new ColumnDefinition("expirationdate", ColumnType.DateTime) {
                        IsNotNull = true
                    });
                    // Being unique, this index rejects a second row with the same document id.
                    table.CreateIndex(new IndexDefinition(IdIndexName, "documentid") {
                        IsUnique = true,
                    });
                }
            }
        }
    }
}
