/*
 * Maps rows of the "$roles" table to role objects and offers helpers that create, rename and look
 * up roles. The table has an autoincrement id, a unique name, a type and three multi-valued
 * columns. CreateTable builds the table only when the schema is new, so on an existing database it
 * changes nothing. The helpers are extension methods on IConnection that work through the "ixid"
 * and "ixname" indexes.
 */
using System;
using System.Linq;
using CaltaBex.Common;
using CaltaBex.Esent;
using CaltaBex.Esent.Column;

namespace CaltaBex.Documents
{
    [MapTable("$roles")]
    sealed class RoleRecord
    {
        public const string TableName = "$roles";

        public const string IdIndexName = "ixid";
        public const string NameIndexName = "ixname";

        [Int("id")]
        public int Id { get; set; }

        [IntArray("roles")]
        public int[] Roles { get; set; }

        [Int("type")]
        public RoleType Type { get; set; }

        [Text("name")]
        public string Name { get; set; }

        [UtfStringArray("opnames")]
        public string[] OpNames { get; set; }

        /// <summary>
        /// Stored as Int32 values, and each entry pairs with the OpNames entry at the same index.
        /// </summary>
        [IntArray("perms")]
        public Operations[] Perms { get; set; }

        /// <summary>
        /// The MapCtor list gives column names in constructor parameter order, and type arrives as
        /// a raw int that is cast to RoleType.
        /// </summary>
        [MapCtor("id,name,opnames,perms,type,roles")]
        public RoleRecord(int id, string name, string[] opnames, Operations[] perms, int type, int[] roles)
        {
            Id = id;
            Name = name;
            OpNames = opnames;
            Perms = perms;
            Type = (RoleType)type;
            Roles = roles;
        }

        public static void CreateTable(IConnection con)
        {
            using (var schema = con.OpenSchema(TableName))
            {
                // When the table already exists it returns at once, without checking its columns
                // or indexes.
                if (!schema.IsNew)
                    return;

                schema.CreateColumn(new ColumnDefinition("id", ColumnType.Int32) { IsNotNull = true, IsAutoincrement = true });
                schema.CreateColumn(new ColumnDefinition("name", ColumnType.Text) { IsNotNull = true });
                schema.CreateColumn(new ColumnDefinition("type", ColumnType.Int32) { IsNotNull = true });
                schema.CreateColumn(new ColumnDefinition("opnames", ColumnType.Text) { IsMultiValued = true, IsTagged = true });
                schema.CreateColumn(new ColumnDefinition("perms", ColumnType.Int32) { IsMultiValued = true, IsTagged = true });
                schema.CreateColumn(new ColumnDefinition("roles", ColumnType.Int32) { IsMultiValued = true, IsTagged = true });

                schema.CreateIndex(new IndexDefinition(IdIndexName, "id") { IsUnique = true });
                // The name index is unique across every role type, so a user role and any other
                // role can never share a name.
                schema.CreateIndex(new IndexDefinition(NameIndexName, "name") { IsUnique = true });
            }
        }
    }

    static class RoleRecordHelpers
    {
        public static int CreateUserRole(this IConnection connection, string userRoleName)
        {
            // The id column is autoincrement, so the stored id is read back after the insert by
            // moving to the returned bookmark.
            var role = new RoleRecord(0, userRoleName, new string[0], new Operations[0], (int)RoleType.User, new int[0]);

            using (var cursor = connection.OpenForUpdate<RoleRecord>())
            {
                var bookmark = cursor.Insert(role);
                cursor.Goto(bookmark);
                return cursor.Current.Id;
            }
        }

        public static void UpdateRoleName(this IConnection connection, int id, string roleName)
        {
            using (var table = connection.Open<RoleRecord>())
            using (var cursor = table.FilterEquals("ixid", id))
            using (var cursorUpdate = connection.OpenForUpdate<RoleRecord>())
            {
                // An unknown id finds no row, so nothing is updated and no error is raised.
                if (cursor.MoveNext())
                {
                    // Only the name changes, and the unique name index means a name already in use
                    // cannot be stored.
                    cursorUpdate.UpdateWhereCurrentOf(cursor, (ref RoleRecord role) =>
                    {
                        role.Name = roleName;
                    });
                }
            }
        }

        public static RoleRecord FindUserRole(this IConnection connection, string userRoleName)
        {
            return connection.Query<RoleRecord>()
                .Equals("ixname", userRoleName)
                .ToEnumerable()
                .FirstOrDefault(r => r.Type == RoleType.User);
        }

        public static RoleRecord FindRoleByName(this IConnection connection, string roleName)
        {
            return connection.Query<RoleRecord>()
                .Equals("ixname", roleName)
                .ToEnumerable()
                .SingleOrDefault();
        }

        public static RoleRecord FindRoleById(this IConnection connection, int id)
        {
            return connection.Query<RoleRecord>()
                .Equals("ixid", id)
                .ToEnumerable()
                .SingleOrDefault();
        }
    }
}
