/*
 * Maps one stored document version to an Esent table row through attribute-declared columns and a
 * constructor bound to column names. Table maintenance creates a fresh table with its columns and
 * indexes, adds only missing columns to an existing one, and renames by moving a table and then
 * re-running creation on the target. Clone copies the arrays so a copy can be changed
 * independently, and the low bit of Status marks a temporary record.
 */
using System;
using System.Linq;
using CaltaBex.Common;
using CaltaBex.Esent;
using CaltaBex.Esent.Column;

namespace CaltaBex.Documents {
    [MapTable("doc")]
    internal sealed class DocumentRecord {
        /// <summary>
        /// The unique index is on id and then version descending, so each id/version pair occurs
        /// once and the newest version of an id sorts first.
        /// </summary>
        internal const string IdIndexName = "ixid";
        internal const string AclIndexName = "_ixacl";

        [Text("id")] public string Id { get; set; }
        [Int("version")] public int Version { get; set; }
        [Binary("bson")] public byte[] Bson { get; set; }
        [Binary("meta")] public byte[] Meta { get; set; }
        [Datetime("created")] public DateTime Created { get; set; }
        [Datetime("modified")] public DateTime Modified { get; set; }
        [Text("modifiedby")] public string ModifiedBy { get; set; }
        [Text("createdby")] public string CreatedBy { get; set; }
        [Text("comment")] public string Comment { get; set; }
        [Long("status")] public long Status { get; set; }
        [IntArray("attachments")] public int[] Attachments { get; set; }
        [IntArray("acl")] public int[] Acl { get; set; }

        /// <summary>
        /// The attribute lists the columns in the same order as the constructor parameters.
        /// </summary>
        [MapCtor("id, version, bson, meta, acl, created, modified, createdby, modifiedby, comment, attachments, status")]
        public DocumentRecord(
            string id,
            int version,
            byte[] bson,
            byte[] meta,
            int[] acl,
            DateTime created,
            DateTime modified,
            string createdBy,
            string modifiedBy,
            string comment,
            int[] attachments,
            long status = 0) {
            Id = id;
            Version = version;
            Bson = bson;
            Meta = meta;
            Acl = acl;
            // Unspecified kinds are stamped as UTC without shifting the clock value; Local or Utc
            // values are kept as given.
            Created = created.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(created, DateTimeKind.Utc) : created;
            Modified = modified.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(modified, DateTimeKind.Utc) : modified;
            CreatedBy = createdBy;
            ModifiedBy = modifiedBy;
            Comment = comment;
            Status = status;
            Attachments = attachments;
        }

        internal static void CreateTable(IConnection con, string name) {
            // In this schema id, modified, modifiedby and status are not-null; the binary, array
            // and comment columns are tagged, and attachments and acl are multi-valued.
            var cols = new[] {
                new ColumnDefinition("id", ColumnType.Text) { IsNotNull = true },
                new ColumnDefinition("version", ColumnType.Int32),
                new ColumnDefinition("bson", ColumnType.Binary) { IsTagged = true },
                new ColumnDefinition("meta", ColumnType.Binary) { IsTagged = true },
                new ColumnDefinition("attachments", ColumnType.Int32) { IsTagged = true, IsMultiValued = true },
                new ColumnDefinition("acl", ColumnType.Int32) { IsTagged = true, IsMultiValued = true },
                new ColumnDefinition("created", ColumnType.DateTime),
                new ColumnDefinition("createdby", ColumnType.Text),
                new ColumnDefinition("modified", ColumnType.DateTime) { IsNotNull = true }, 
                new ColumnDefinition("modifiedby", ColumnType.Text) { IsNotNull = true },
                new ColumnDefinition("comment", ColumnType.Text) { IsTagged = true },
                new ColumnDefinition("status", ColumnType.Int64) { IsNotNull = true }
            };

            using (ITableSchema s = con.OpenSchema(name)) {
                if (s.IsNew) {
                    using (ITableSchema modify = s) {
                        foreach (var c in cols) {
                            s.CreateColumn(c);
                        }
                        s.CreateIndex(new IndexDefinition(IdIndexName, "id", "-version") { IsUnique = true });
                        s.CreateIndex(new IndexDefinition(AclIndexName, "acl") { IsUnique = false });
                    }
                } else {
                    // Any column of cols whose name is absent from the table is added; existing
                    // columns are never altered and no indexes are created on this path.
                    Microsoft.Isam.Esent.Interop.ColumnInfo[] tableColumns = s.GetColumns();
                    bool Missing(ColumnDefinition column) {
                        return tableColumns.All(c => c.Name != column.Name);
                    }
                    foreach (ColumnDefinition c in cols.Where(Missing)) {
                        s.CreateColumn(c);
                    }
                }
            }
        }

        internal static void RenameTable(IConnection con, string name, string newName) {
            using (ITableSchema s = con.OpenSchema(name)) {
                // If the source table did not exist, the just-opened new schema is deleted and a
                // fresh target table is made.
                if (s.IsNew) {
                    s.Delete();
                    CreateTable(con, newName);
                } else {
                    // Any existing target is deleted before the rename, then CreateTable adds
                    // whatever columns the renamed table lacks.
                    DeleteTable(con, newName);
                    s.Rename(newName);
                    CreateTable(con, newName);
                }
            }

        }

        internal static void DeleteTable(IConnection con, string name) {
            using (ITableSchema s = con.OpenSchema(name)) {
                s.Delete();
            }
        }

        /// <summary>
        /// Arrays are cloned so the copy's byte and int arrays can be changed without affecting
        /// this record.
        /// </summary>
        internal DocumentRecord Clone() {
            return new DocumentRecord(
                Id, 
                Version, 
                (byte[]) Bson.IfNotNull(a => a.Clone()), 
                (byte[]) Meta.IfNotNull(a => a.Clone()), 
                (int[]) Acl.IfNotNull(a => a.Clone()), 
                Created,
                Modified, 
                CreatedBy, 
                ModifiedBy, 
                Comment, 
                (int[]) Attachments.IfNotNull(a=>a.Clone()), 
                Status);
        }
    }

    internal static class DocumentRecordExtensions {
        public static bool IsTemporary(this DocumentRecord documentRecord) {
            // Only bit 0 of Status is tested; for example, status 3 is temporary and 2 is not.
            return (documentRecord.Status & 1L) == 1L;
        }
    }
}
