/*
 * Maps one row of a document table onto a record: each property is bound to a column by attribute,
 * and the constructor marked with MapCtor is the one used to build a record from those columns.
 * The static helpers work through the connection's schema handle. CreateTable builds a new table
 * with its two indexes, or adds any missing columns to a table that already exists. RenameTable
 * and DeleteTable reuse it, and Clone makes a copy by passing each array through IfNotNull with
 * Array.Clone.
 */
using System;
using System.Linq;
using CaltaBex.Esent;

namespace CaltaBex.Documents
{
    [MapTable("doc")]
    internal sealed class DocumentRecord
    {
        [Column.Text("id")]
        public string Id { get; set; }

        [Column.Int("version")]
        public int Version { get; set; }

        [Column.Binary("bson")]
        public byte[] Bson { get; set; }

        [Column.Binary("meta")]
        public byte[] Meta { get; set; }

        [Column.Datetime("created")]
        public DateTime Created { get; set; }
        [Column.Datetime("modified")]
        public DateTime Modified { get; set; }

        [Column.Text("modifiedby")]
        public string ModifiedBy { get; set; }
        [Column.Text("createdby")]
        public string CreatedBy { get; set; }

        [Column.Text("comment")]
        public string Comment { get; set; }

        [Column.Long("status")]
        public long Status { get; set; }

        [Column.IntArray("attachments")]
        public int[] Attachments { get; set; }

        [Column.IntArray("acl")]
        public int[] Acl { get; set; }

        /// <summary>
        /// The column list is in the same order as the constructor's parameters, so the mapper can
        /// pass values by position; status defaults to 0.
        /// </summary>
        [MapCtor("id, version, bson, meta, acl, created, modified, createdby, modifiedby, comment, attachments, status")]
        public DocumentRecord(string id, int version, byte[] bson, byte[] meta, int[] acl,
                              DateTime created, DateTime modified,
                              string createdBy, string modifiedBy,
                              string comment, int[] attachments, long status = 0)
        {
            Id = id;
            Version = version;
            Bson = bson;
            Meta = meta;
            Acl = acl;
            // Stored dates that come back with Unspecified kind are marked as UTC without shifting
            // the ticks, so 10:00 Unspecified becomes 10:00 UTC; Local and Utc values are kept as
            // they are.
            Created = created.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(created, DateTimeKind.Utc) : created;
            Modified = modified.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(modified, DateTimeKind.Utc) : modified;
            CreatedBy = createdBy;
            ModifiedBy = modifiedBy;
            Comment = comment;
            Status = status;
            Attachments = attachments;
        }

        /// <summary>
        /// The id index name is also used by Updater to walk a collection in id and version order.
        /// </summary>
        internal const string IdIndexName = "ixid";
        internal const string AclIndexName = "_ixacl";

        internal static void CreateTable(IConnection con, string name)
        {
            // The same list serves both a new table and the upgrade of an existing one. Bson, meta
            // and comment are tagged columns, and attachments and acl are tagged multi-valued
            // Int32 columns, so each holds a list of ids per row.
            ColumnDefinition[] columns =
                                {
                                    new ColumnDefinition("id", ColumnType.Text){IsNotNull = true},
                                    new ColumnDefinition("version", ColumnType.Int32),
                                    new ColumnDefinition("bson", ColumnType.Binary){IsTagged = true},
                                    new ColumnDefinition("meta", ColumnType.Binary){IsTagged = true},
                                    new ColumnDefinition("attachments", ColumnType.Int32){IsTagged = true, IsMultiValued = true},
                                    new ColumnDefinition("acl", ColumnType.Int32){IsTagged = true, IsMultiValued = true},
                                    new ColumnDefinition("created", ColumnType.DateTime),
                                    new ColumnDefinition("createdby", ColumnType.Text),
                                    new ColumnDefinition("modified", ColumnType.DateTime){IsNotNull = true},
                                    new ColumnDefinition("modifiedby", ColumnType.Text){IsNotNull = true},
                                    new ColumnDefinition("comment", ColumnType.Text){IsTagged = true},
                                    new ColumnDefinition("status", ColumnType.Int64){IsNotNull = true}
                                };

            using (ITableSchema schema = con.OpenSchema(name))
            {
                // On an existing table only the columns whose names are not already there are
                // added; existing columns are left unchanged, and no indexes are created on this
                // path.
                if (!schema.IsNew)
                {
                    Microsoft.Isam.Esent.Interop.ColumnInfo[] tableColumns = schema.GetColumns();
                    foreach(var column in columns.Where(column => tableColumns.All(c => c.Name != column.Name)))
                        schema.CreateColumn(column);

                    return;
                }

                using (schema)
                {
                    foreach (ColumnDefinition column in columns)
                        schema.CreateColumn(column);
                    // The key is id ascending, then version descending, so each id and version
                    // pair can appear only once and a document's versions sit next to each other,
                    // newest first.
                    schema.CreateIndex(new IndexDefinition(IdIndexName, "id", "-version"){IsUnique = true});
                    schema.CreateIndex(new IndexDefinition(AclIndexName, "acl"){IsUnique = false});
                }
            }
        }

        /// <summary>
        /// If the source table turns out to be new, it is deleted and a fresh target is created.
        /// Otherwise any table already under the new name is deleted first, the source is renamed,
        /// and CreateTable then adds any columns the renamed table lacks.
        /// </summary>
        internal static void RenameTable(IConnection con, string name, string newName)
        {
            using (ITableSchema schema = con.OpenSchema(name))
            {
                if (schema.IsNew)
                {
                    schema.Delete();
                    CreateTable(con, newName);
                    return;
                }

                DeleteTable(con, newName);
                schema.Rename(newName);
                CreateTable(con, newName);
            }
        }

        internal static void DeleteTable(IConnection con, string name)
        {
            using (ITableSchema schema = con.OpenSchema(name))
            {
                schema.Delete();
            }
        }

        internal DocumentRecord Clone()
        {
            return new DocumentRecord(Id, Version, (byte[])Bson.IfNotNull(a => a.Clone()), (byte[])Meta.IfNotNull(a => a.Clone()),
                                      (int[])Acl.IfNotNull(a => a.Clone()), Created, Modified, CreatedBy, ModifiedBy, Comment,
                                      (int[])Attachments.IfNotNull(a => a.Clone()), Status);
        }
    }
}
