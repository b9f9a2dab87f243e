/*
 * Defines the stored form of roles and the checks that decide what the current user may do.
 * RoleRecord keeps a role's permissions as two parallel multi-valued columns, one holding object
 * names and one holding operation flags. PermissionsResolver.Find rebuilds Role objects by pairing
 * those columns index by index. The Can methods read the roles already attached to the session's
 * user context rather than the table. A "$root" permission covers every object, "$documents"
 * covers only document checks, and any other object name must equal the table name passed in.
 */
using System;
using System.Linq;
using CaltaBex.Common;
using CaltaBex.Esent;
using static CaltaBex.Esent.Column;
using Newtonsoft.Json.Linq;

namespace CaltaBex.Documents {
    [MapTable(TableName)]
    sealed class RoleRecord {
        public const string TableName         = "$roles";
        public const string IdIndexName       = "ixid";
        public const string NameIndexName     = "ixname";

        [Int("id")] public int     Id           { get; set; }
        /// <summary>
        /// Each entry holds the id of another role.
        /// </summary>
        [IntArray("roles")] public int[]   Roles        { get; set; }
        [Int("type")] public RoleType Type         { get; set; }
        [Text("name")] public string  Name         { get; set; }
        /// <summary>
        /// OpNames and Perms are parallel: the entry at a given index in OpNames names the object
        /// that the flags at the same index in Perms apply to.
        /// </summary>
        [UtfStringArray("opnames")] public string[] OpNames      { get; set; }
        [IntArray("perms")] public Operations[] Perms { get; set; }

        [MapCtor("id,name,opnames,perms,type,roles")]
        public RoleRecord(int id, string name, string[] opnames, Operations[] perms, int type, int[] roles) {
            Id = id;
            Name = name;
            OpNames = opnames;
            Perms = perms;
            // The type is stored as a plain Int32 column and cast to RoleType here.
            Type = (RoleType)type;
            Roles = roles;
        }

        public static void CreateTable(IConnection con) {
            using (var table = con.OpenSchema(TableName)) {
                if (!table.IsNew)
                    return;
				
                // Ids are assigned by the table on insert, so a caller never supplies them.
                table.CreateColumn(new ColumnDefinition("id", ColumnType.Int32) {
                    IsNotNull        = true,
                    IsAutoincrement = true
                });
                table.CreateColumn(new ColumnDefinition("name", ColumnType.Text) {
                    IsNotNull = true
                });
                table.CreateColumn(new ColumnDefinition("type", ColumnType.Int32) {
                    IsNotNull = true
                });
                table.CreateColumn(new ColumnDefinition("opnames", ColumnType.Text) {
                    IsMultiValued = true,
                    IsTagged      = true
                });
                table.CreateColumn(new ColumnDefinition("perms", ColumnType.Int32) {
                    IsMultiValued = true,
                    IsTagged      = true
                });
                table.CreateColumn(new ColumnDefinition("roles", ColumnType.Int32) {
                    IsMultiValued = true,
                    IsTagged      = true
                });
                table.CreateIndex(new IndexDefinition(IdIndexName, "id") {
                    IsUnique = true,
                });
                table.CreateIndex(new IndexDefinition(NameIndexName, "name") {
                    IsUnique = true,
                });

            }
        }
    }

    sealed class PermissionsResolver  {
        DocumentSession _session;

        public PermissionsResolver(DocumentSession session) {
            if (session == null)
                throw new ArgumentNullException("session");
            this._session = session;
        }

        public Role[] Find(string[] names) {
            // Roles are looked up through the unique name index using the supplied names, and null
            // rows are skipped before mapping.
            return ((Connection)_session.Connection).Query<RoleRecord>().In(RoleRecord.NameIndexName, names.Cast<object>().ToArray()).ToEnumerable()
                .Where(x => x != null)
                .Select(p => {
                    // Each permission is built from OpNames[i] and Perms[i], so Perms needs at
                    // least as many entries as OpNames.
                    var perms = p.OpNames.Select((s, i) => new Permission(s, p.Perms[i])).ToArray();
                    return new Role(p.Id, p.Name, perms) { Type = p.Type };
                }).ToArray();
        }

        public bool Can(Operations operation, string tableName, bool isDocument) {
            // Any overlap of flags is enough. For example, if operation is Read|Update and the
            // only permission grants Read on this table, then (Read & (Read|Update)) is Read,
            // which is greater than 0, so the check passes.
            return _session.UserContext.Roles.SelectMany(r => r.Permissions).Any(p => (p.Ops & operation) > 0 
                && (p.Object == "$root" || (p.Object == "$documents" && isDocument) || p.Object == tableName));
        }

        /// <summary>
        /// A "$root" permission that covers the operation skips the document ACL check. Otherwise
        /// the document's ACL decides, using the user's role ids.
        /// </summary>
        public bool Can(Operations operation, DocumentRecord document) {
            if (_session.UserContext.Roles.SelectMany(r => r.Permissions).Any(p => p.Object == "$root" && (p.Ops & operation) > 0))
                return true;

            return Acl.Check(document, _session.UserContext.RoleIds, operation);
        }

        public bool CanAll(Operations operation) {
            // Only "$root" permissions count here, so a grant on a specific table or on
            // "$documents" never makes this true.
            return _session.UserContext.Roles.SelectMany(r => r.Permissions).Any(p => ((p.Ops & operation) > 0 && p.Object == "$root"));
        }
    }
}
