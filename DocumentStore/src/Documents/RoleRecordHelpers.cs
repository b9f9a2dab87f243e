/*
 * Extension methods on IConnection that create, rename and look up role records. The lookups cast
 * the connection to Connection, so they need that concrete type, and they query the role table
 * through its name or id index.
 */
using System.Linq;
using CaltaBex.Common;
using CaltaBex.Esent;
using Newtonsoft.Json.Linq;

namespace CaltaBex.Documents
{
    internal static class RoleRecordHelpers
    {
        public static int CreateUserRole(this IConnection connection, string userRoleName)
        {
            // A user role starts with no members, operations or linked ids, and the 0 id here is
            // not the value returned.
            var role = new RoleRecord(0, userRoleName, new string[0], new Operations[0], (int)RoleType.UserRoleName, new int[0]);

            using (var cur = connection.OpenForUpdate<RoleRecord>())
            {
                var bookmark = cur.Insert(role);
                // Moves to the inserted row so the Id is read as stored, rather than the 0 passed
                // in.
                cur.Goto(bookmark);
                return cur.Current.Id;
            }
        }

        public static void UpdateRoleName(this IConnection connection, int id, string roleName)
        {
            using (var all = connection.Open<RoleRecord>())
            using (var cur = all.FilterEquals(RoleRecord.IdIndexName, id))
            using (var updCur = connection.OpenForUpdate<RoleRecord>())
            {
                // Renames only when the id exists; otherwise nothing changes.
                if (cur.MoveNext())
                    updCur.UpdateWhereCurrentOf(cur, (ref RoleRecord role) => role.Name = roleName);
            }
        }

        public static RoleRecord FindUserRole(this IConnection connection, string userRoleName)
        {
            // Among rows with this name only those of type UserRoleName count; the first one is
            // returned, or null if there is none.
            return ((Connection) connection).Query<RoleRecord>().Equals(RoleRecord.NameIndexName, userRoleName).
                ToEnumerable().FirstOrDefault(r => r.Type == RoleType.UserRoleName);
        }

        public static RoleRecord FindRoleByName(this IConnection connection, string roleName)
        {
            // SingleOrDefault throws InvalidOperationException if more than one role has this
            // name, and returns null if none does.
            return ((Connection) connection).Query<RoleRecord>().Equals(RoleRecord.NameIndexName, roleName).
                ToEnumerable().SingleOrDefault();
        }

        public static RoleRecord FindRoleById(this IConnection connection, int id)
        {
            // Returns null when no role has this id.
            return ((Connection) connection).Query<RoleRecord>().Equals(RoleRecord.IdIndexName, id).
                ToEnumerable().SingleOrDefault();
        }
    }
}
