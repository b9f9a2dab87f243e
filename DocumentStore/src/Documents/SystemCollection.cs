/*
 * Two nested collections map storage records to documents and back, one for the system-data table
 * and one for the roles table, on top of the generic SystemCollection<TDoc, TRecord> base. Each
 * passes the base a collection name, a table name and an index name. A record key becomes a string
 * document id in invariant culture, and GetRecordId parses that string back into a record key,
 * returning null when it is not an integer. Roles can also seed three predefined roles into an
 * empty table through one update cursor.
 */
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using CaltaBex.Common;
using CaltaBex.Esent;
using CaltaBex.Esent.Column;

namespace CaltaBex.Documents
{
    internal class SystemCollection
    {
        internal sealed class SysDataCollection : SystemCollection<SystemData, SystemDataRecord>
        {
            public SysDataCollection(DocumentSession documentSession, IConnection c)
                : base(documentSession, c, "$sysdata", SystemDataRecord.TableName, SystemDataRecord.IdIndexName)
            {
            }

            protected override SystemData MapRecord(SystemDataRecord current)
            {
                // The stored int is cast straight to SysValue with no range check, so any key read
                // from the table becomes an enum value.
                return new SystemData((SysValue)current.Key, current.Value, current.Comment);
            }

            protected override SystemDataRecord MapDocument(SystemData doc)
            {
                return MapDocumentImpl(doc);
            }

            private static SystemDataRecord MapDocumentImpl(SystemData doc)
            {
                return new SystemDataRecord((int)doc.Key, doc.Value, doc.Comment);
            }

            protected override string GetDocumentId(SystemDataRecord arg)
            {
                return arg.Key.ToString(CultureInfo.InvariantCulture);
            }
            protected override object GetRecordId(DocumentId id)
            {
                int intId;
                // Reverses GetDocumentId: "5" parses to 5, which the code returns as (SysValue)5,
                // while a non-numeric id such as "abc" gives null.
                bool result = int.TryParse((string)id, out intId);
                if (!result)
                    return null;
                // The key is returned boxed as SysValue, whereas Roles returns a plain int.
                return (SysValue)intId;
            }

            protected override string[] GetUpdateableFields()
            {
                // Only the value column is listed as updateable, so key and comment keep what they
                // were given at insert.
                return new[] { "value" };
            }
        }

        internal sealed class Roles : SystemCollection<Role, RoleRecord>
        {
            public Roles(DocumentSession documentSession, IConnection c)
                : base(documentSession, c, "$roles", "$roles", "ixid")
            {
            }

            protected override Role MapRecord(RoleRecord current)
            {
                // Each operation name is paired with the Perms entry at the same index, so the two
                // stored arrays must line up in length and order.
                var p = (current.OpNames.Select((s, i) => new Permission(s, current.Perms[i]))).ToArray();
                return new Role(current.Id, current.Name, p) { Type = current.Type };
            }

            protected override RoleRecord MapDocument(Role doc)
            {
                return MapDocumentImpl(doc);
            }

            private static RoleRecord MapDocumentImpl(Role doc)
            {
                // Names and operations are built as two parallel arrays in the same order, which
                // is what lets MapRecord pair them again by index.
                string[] names = doc.Permissions.Select(p => p.Object).ToArray();
                Operations[] ops = doc.Permissions.Select(p => p.Ops).ToArray();
                // The role type is stored as its int value, and the last column always gets an
                // empty int array.
                return new RoleRecord(doc.Id, doc.Name, names, ops, (int)doc.Type, new int[0]);
            }

            protected override string GetDocumentId(RoleRecord arg)
            {
                return arg.Id.ToString(CultureInfo.InvariantCulture);
            }
            protected override object GetRecordId(DocumentId id)
            {
                int intId;
                bool result = int.TryParse((string)id, out intId);
                if (!result)
                    return null;
                return intId;
            }

            public static void CreatePredefinedRoles(IConnection connection)
            {
                // All predefined roles are inserted through this one cursor, which is disposed
                // when the block ends.
                using (var cursor = connection.OpenForUpdate<RoleRecord>())
                {
                    // Administrator gets every operation, including RoleManagement, on "$root".
                    // Everyone can only read the system-data table. Anonymous has no permissions.
                    var predef = new[]
					             	{
										new Role("Administrator", new [] {new Permission("$root", Operations.Create | Operations.Read | Operations.Update | Operations.Delete | Operations.RoleManagement)}),
										new Role("Everyone", new [] {new Permission(SystemDataRecord.TableName, Operations.Read)}),
										new Role("Anonymous", new Permission[] { })
									};
                    foreach (var role in predef)
                    {
                        // The static mapper is used because this method has no collection instance
                        // to call MapDocument on.
                        var record = MapDocumentImpl(role);
                        cursor.Insert(record);
                    }
                }
            }
        }

    }
}
