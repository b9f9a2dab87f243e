/*
 * Maps one row of the documentstatus table: a document id with the date on which its status
 * expires. CreateTable adds the two non-null columns and a unique index on the id only when the
 * table is new, so repeated calls leave an existing table as it is.
 */
using System;
using CaltaBex.Esent;

namespace CaltaBex.Documents
{
    [MapTable(TableName)]
    internal sealed class DocumentStatusRecord
    {
        public const string TableName = "documentstatus";
        public const string IdIndexName = "ixid";

        [Column.Text("documentid")]
        public string DocumentId { get; set; }

        [Column.Datetime("expirationdate")]
        public DateTime ExpirationDate { get; set; }

        public static void CreateTable(IConnection con)
        {
            using (var schema = con.OpenSchema(TableName))
            {
                if (!schema.IsNew)
                    return;

                schema.CreateColumn(new ColumnDefinition("documentid", ColumnType.Text) { IsNotNull = true });
                schema.CreateColumn(new ColumnDefinition("expirationdate", ColumnType.DateTime) { IsNotNull = true });
                // The unique index rejects a second row for the same document id.
                schema.CreateIndex(new IndexDefinition(IdIndexName, "documentid") { IsUnique = true });
            }
        }

        /// <summary>
        /// The attribute binds the two columns by name to the constructor parameters, in that
        /// order.
        /// </summary>
        [MapCtor("documentid, expirationdate")]
        public DocumentStatusRecord(string documentId, DateTime expirationDate)
        {
            DocumentId = documentId;
            ExpirationDate = expirationDate;
        }
    }
}
