/*
 * Carries out administrative session work: import and export through helper objects, creating,
 * renaming and deleting collections, schema upgrades, recording the database version and
 * reassigning a document's owner. Collection calls are silently skipped for system collections,
 * except UpdateCollection, which throws. ChangeOwner takes the first row the id index yields for
 * the document, checks that the caller may change its owner, and rewrites only the ACL column of
 * that row.
 */
using System;
using System.Linq;
using CaltaBex.Common;
using CaltaBex.Esent;
using System.IO;
using Newtonsoft.Json.Linq;
using System.Globalization;

namespace CaltaBex.Documents
{
    sealed class RootSession : DocumentSession, IRootSession
    {
        public IImportMapper Import(Stream input, ImportOptions options)
        {
            var importer = new ImportImpl(this);
            return importer.Import(input, options);
        }

        public void Export(Stream output, ExportOptions options)
        {
            var export = new Exporter(this);
            export.Export(output, options);
        }

        public void CreateCollection(string name)
        {
            if (IsSystemCollection(name)) return; // already exists
            DocumentRecord.CreateTable(Connection, name);
        }

        public void RenameCollection(string name, string newName)
        {
            if (IsSystemCollection(name)) return; // don't rename it

            DocumentRecord.RenameTable(Connection, name, newName);
        }

        public void DeleteCollection(string name)
        {
            if (IsSystemCollection(name)) return; // don't delete it

            DocumentRecord.DeleteTable(Connection, name);
        }

        public void UpdateCollection<T>(Action<UpdateEventArgs<T>> update)
        {
            // The collection name is derived from T, so no type that maps to a system collection
            // can be upgraded this way.
            if (IsSystemCollection(Conventions.GetCollectionName<T>()))
                throw new NotSupportedException();
            
            var updater = new Updater(this);
            updater.Upgrade(update);
        }

        public void SetDbVersion(int version)
        {
            var collection = GetCollection("$sysdata");
            
            // The version record's id is the numeric enum value written as an invariant-culture
            // string.
            var idString = ((int)SystemKeys.DatabaseVersion).ToString(CultureInfo.InvariantCulture);
            // The first call adds a record with value and description, and later calls update only
            // the value.
            if (this.DbVersion() == null)
            {
                collection.Add(JObject.FromObject(new
                    {
                        id = idString,
                        value = version.ToString(CultureInfo.InvariantCulture),
                        desc = "Database schema version"
                    }));
            }
            else
            {
                collection.Update(idString, JObject.FromObject(new
                {
                    value = version.ToString(CultureInfo.InvariantCulture)
                }));
            }
        }

        public void ChangeOwner(string collection, DocumentId id, string ownerKey)
        {
            var columns = new[] { ColumnName.Acl };
            using (var session = Connection.Open<DocumentRecord>(collection))
            using (var filtered = session.FilterBetween("ixid", id, int.MaxValue, id, int.MinValue))
            using (var cursorUpdate = Connection.OpenForUpdate<DocumentRecord>(collection, columns))
            {
                if (filtered.MoveNext())
                {
                    var document = filtered.Current;

                    // A covering "$root" permission passes directly; otherwise the document's own
                    // ACL decides.
                    if (!PermissionsResolver.Can(Operations.ChangeOwner, document))
                        throw new AccessDeniedException();

                    var ownerRoleName = Role.UserRolePrefix + ownerKey;
                    var user = Connection.FindRoleByName(ownerRoleName);

                    // An owner key with no user role yet gets one created, so any key can become
                    // an owner.
                    var ownerRoleId = user != null ? user.Id : Connection.CreateUserRole(ownerRoleName);
                    // The new owner gets Create, Read, Replace, Modify and Delete, but not
                    // ChangeOwner.
                    var newAce = AclEntryPacked.Make(
                        ownerRoleId,
                        Operations.Create | Operations.Read | Operations.Replace | Operations.Modify | Operations.Delete);

                    // Old entries are kept only when their role still exists and is not a user
                    // role, so earlier owners and other per-user entries are dropped while group
                    // roles stay; each entry costs a role lookup by id.
                    var ace = Acl.Merge(document.Acl)
                        .Select(a => new { a = a, e = (AclEntryPacked)a })
                        .Select(a => new { aae = a, role = Connection.FindRoleById(a.e.Role) })
                        .Where(a => a.role != null && a.role.Type != RoleType.User)
                        .Select(a => a.aae.a);

                    document.Acl = Acl.Split(ace.Concat(new[] { newAce }).ToArray()).ToArray();
                    // The update cursor was opened with only the ACL column, which matches the
                    // single field changed above.
                    cursorUpdate.UpdateWhereCurrentOf(filtered, document);
                }
                else
                {
                    // No row for the id raises DocumentNotFoundException naming the collection and
                    // id.
                    throw new DocumentNotFoundException(collection, id);
                }
            }
        }
    }
}
