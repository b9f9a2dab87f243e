/*
 * Maps rows of the attachments table, each with an autoincrement id, a status, an expiration time
 * and a tagged binary data column, and creates that table's schema on first use.
 */
using System;
using System.IO;
using CaltaBex.Esent;
using CaltaBex.Esent.Column;

namespace CaltaBex.Documents
{
    [MapTable(TableName)]
    internal sealed class AttachmentRecord
    {
        public const string TableName = "attachments";
        public const string IdIndexName = "ixid";

        [Int("id")]
        public int Id { get; set; }

        [Int("status")]
        public AttachmentStatus Status { get; set; }

        [Datetime("expirationTime")]
        public DateTime ExpirationTime { get; set; }

        /// <summary>
        /// Private and absent from the mapped constructor; Attachments reaches the content through
        /// a stream opened on the data column by name.
        /// </summary>
        [Binary("data")]
        Stream Data { get; set; }

        [MapCtor("id, status, expirationTime")]
        public AttachmentRecord(int id, int status = default(int), DateTime expirationTime = default(DateTime))
        {
            Id = id;
            Status = (AttachmentStatus)status;
            ExpirationTime = expirationTime;
        }

        public static void CreateTable(IConnection con)
        {
            using (var tbl = con.OpenSchema(TableName))
            {
                // Returns on an existing table, so calling this on every start leaves the schema
                // unchanged.
                if (!tbl.IsNew) return;
                tbl.CreateColumn(new ColumnDefinition("id", ColumnType.Int32) { IsNotNull = true, IsAutoincrement = true });
                tbl.CreateColumn(new ColumnDefinition("data", ColumnType.Binary) { IsTagged = true });
                tbl.CreateColumn(new ColumnDefinition("status", ColumnType.Int32));
                tbl.CreateColumn(new ColumnDefinition("expirationTime", ColumnType.DateTime));

                // Attachments.Remove looks rows up through this unique index.
                tbl.CreateIndex(new IndexDefinition(IdIndexName, "id") { IsUnique = true });
            }
        }
    }
}
