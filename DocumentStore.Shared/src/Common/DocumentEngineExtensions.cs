/*
 * Finds the stored Role documents whose names match a user's roles, ignoring case. All roles are
 * read in a session opened as the local administrator.
 */
using System.Collections.Generic;
using System.Linq;

namespace CaltaBex.Common {


    public static class DocumentEngineExtensions {
        public static IEnumerable<Role> GetUserRoles(this IDocumentEngine store, IUser user) {
            var allRoles = GetAllRoles(store);
            var roles = new HashSet<string>(user.Roles ?? Enumerable.Empty<string>(),
                                            System.StringComparer.OrdinalIgnoreCase);
            // A user holding neither Anonymous nor Everyone also matches the Everyone role.
            if (!roles.Contains("Anonymous") && !roles.Contains("Everyone"))
                roles.Add("Everyone");
            return allRoles.Where(r => roles.Contains(r.Name));
        }

        private static IEnumerable<Role> GetAllRoles(IDocumentEngine store) {
            using (var session = store.OpenSession(Users.LocalAdmin)) {
                // ToArray reads every role before the session is disposed, because a lazy query
                // would otherwise run after disposal.
                return session.GetCollection<Role>().Scan().Select(t => t.Value).ToArray();
            }
        }
    }

}
