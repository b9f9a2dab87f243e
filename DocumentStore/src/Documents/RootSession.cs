/*
 * Adds administrative operations to a document session: import and export through helper objects,
 * creating, renaming, deleting and rewriting collections, storing the schema version, and
 * reassigning a document's owner. Each collection operation first checks IsSystemCollection and
 * then either skips the call or refuses it. ChangeOwner uses a single connection from start to
 * end. It reads the record through a filtered cursor, finds or creates the owner's user-role,
 * rebuilds the access list, and writes only the acl column back through an update cursor aimed at
 * the same row.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using CaltaBex.Common;
using CaltaBex.Esent;
using Newtonsoft.Json.Linq;

namespace CaltaBex.Documents
{
    internal sealed class RootSession : DocumentSession, IRootSession
    {
        /// <summary>
        /// The base gets a callback that disposes this connection, so the session owns the
        /// connection it is given.
        /// </summary>
        internal RootSession(DocumentEngine store, IUser user, IConnection connection)
            : base(store, user, connection, delegate { connection.Dispose(); })
        {}

        public IImportMapper Import(Stream input, ImportOptions options)
        {
            return new ImportImpl(this).Import(input, options);
        }

        public void Export(Stream output, ExportOptions options)
        {
            new Exporter(this).Export(output, options);
        }

        /// <summary>
        /// System collections are skipped silently here, but UpdateCollection throws for them.
        /// </summary>
        public void CreateCollection(string name)
        {
            if (IsSystemCollection(name))
                return;
            DocumentRecord.CreateTable(Connection, name);
        }

        public void RenameCollection(string name, string newName)
        {
            if (IsSystemCollection(name))
                return;
            DocumentRecord.RenameTable(Connection, name, newName);
        }

        public void DeleteCollection(string name)
        {
            if (IsSystemCollection(name))
                return;
            DocumentRecord.DeleteTable(Connection, name);
        }

        public void UpdateCollection<T>(Action<UpdateEventArgs<T>> update)
        {
            // The name derived from T is used only for the system-collection check. The update
            // callback itself goes to the Updater.
            var collectionName = Conventions.GetCollectionName<T>();
            if (IsSystemCollection(collectionName))
                throw new NotSupportedException();

            new Updater(this).Upgrade(update);
            
        }

        /// <summary>
        /// The schema version is the sysdata record with sys_id "0". Its value is stored as an
        /// invariant-culture string, so 12 is stored as "12".
        /// </summary>
        public void SetDbVersion(int version)
        {
            var collection = GetCollection("$sysdata");
            var id = 0.ToString(CultureInfo.InvariantCulture);

            // Whether a version record already exists decides between adding a new record and
            // updating the existing one by its sys_id.
            if (this.DbVersion() == null)
            {
                collection.Add(JObject.FromObject(new
                {
                    sys_id = id,
                    Value = version.ToString(CultureInfo.InvariantCulture), 
                    Comment = "Database schema version"
                }));
            }
            else
            {
                collection.Update(
                    id, 
                    JObject.FromObject(new
                    {
                        Value = version.ToString(CultureInfo.InvariantCulture)
                    }),
                    "");
            }
        }

        /// <summary>
        /// Replaces every user-role entry in the document's access list with one owner entry for
        /// the user-role of ownerKey. That role is created if missing.
        /// </summary>
        public void ChangeOwner(string collection, DocumentId id, string ownerKey)
        {
            // Only the acl column is opened for update, so the final write changes access entries
            // and leaves the other columns alone.
            var columns = new[] { "acl" };
            // The second key part runs from int.MaxValue down to int.MinValue, so every row with
            // this id is in range, and MoveNext takes the first one.
            using (var allCur = Connection.Open<DocumentRecord>(collection))
            using (var recordCur = allCur.FilterBetween(DocumentRecord.IdIndexName, id, int.MaxValue, id, int.MinValue))
            using (var updCur = Connection.OpenForUpdate<DocumentRecord>(collection, columns))
            {
                if (recordCur.MoveNext())
                {
                    var record = recordCur.Current;
                    // The caller must hold RoleCreate on this document before any role lookup or
                    // creation happens.
                    if (!PermissionsResolver.Can(Operations.RoleCreate, record))
                        throw new AccessDeniedException();

                    var newOwnerRoleName = Role.UserRolePrefix + ownerKey;
                    var newOwnerRecord = Connection.FindRoleByName(newOwnerRoleName);
                    // When no role has the name, CreateUserRole inserts one and returns its new
                    // id. That id is then packed with Owner into a single entry.
                    var newOwnerRolePackedAcl = AclEntryPacked.Make(
                        newOwnerRecord == null
                            ? Connection.CreateUserRole(newOwnerRoleName)
                            : newOwnerRecord.Id,
                        Operations.Owner);

                    // double pack/unpack is far not an effictive algorithm
                    var userRolesAcl = Acl.Merge(record.Acl).Select(a => new {a, e = (AclEntryPacked)a})
                        .Select(a => new
                        {
                            a.a,
                            roleRecord = Connection.FindRoleById(a.e.Role)
                        })
                        .Where(a => a.roleRecord != null && a.roleRecord.Type != RoleType.UserRoleName)
                        .Select(a => a.a);

                    // The new owner entry is appended after the kept entries before the list is
                    // split back into stored form.
                    record.Acl = Acl.Split(userRolesAcl.Concat(new[] {newOwnerRolePackedAcl}).ToArray()).ToArray();
                    // The update cursor writes to the row that recordCur is still positioned on.
                    updCur.UpdateWhereCurrentOf(recordCur, record);

                    return;
                }

                // Reached only when no row in the collection has the id.
                throw new DocumentNotFoundException(collection, id);
            }
        }
    }
}
