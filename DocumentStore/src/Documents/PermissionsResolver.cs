/*
 * Answers permission questions for the session's current user and loads roles by name. Checks look
 * at the permissions of every role in the session's user context. A permission matches when its
 * operation flags share any bit with the requested ones and its object is "$root", or "$documents"
 * for documents, or the exact table name.
 */
using System;
using System.Linq;
using CaltaBex.Common;
using CaltaBex.Esent;

namespace CaltaBex.Documents
{
    sealed class PermissionsResolver
    {
        DocumentSession _session;

        public PermissionsResolver(DocumentSession session)
        {
            if (session == null) throw new ArgumentNullException("session");

            _session = session;
        }

        public Role[] Find(string[] names)
        {
            // All names are looked up through the "ixname" index in one query, and names with no
            // row yield nothing, so the result can be shorter than the input.
            return _session.Connection.Query<RoleRecord>()
                .In("ixname", names.Cast<object>().ToArray())
                .ToEnumerable()
                .Where(x => x != null)
                .Select(p =>
                {
                    // OpNames and Perms are parallel arrays: the i-th name pairs with the i-th
                    // flags, so Perms must be at least as long as OpNames.
                    var perms = p.OpNames.Select((s, i) => new Permission(s, p.Perms[i])).ToArray();
                    return new Role(p.Id, p.Name, perms) { Type = p.Type };
                })
                .ToArray();
        }

        public bool Can(Operations operation, string tableName, bool isDocument)
        {
            return _session.UserContext.Roles.SelectMany(r => r.Permissions).Any(p =>
            {
                // A single shared bit is enough: asking for Read|Delete passes when a permission
                // grants only Read.
                if ((operation & p.Ops) > 0)
                {
                    if (p.Object == "$root") return true;
                    if (p.Object == "$documents" && isDocument) return true;
                    return p.Object == tableName;
                }

                return false;
            });
        }

        /// <summary>
        /// A "$root" permission that covers the operation skips the document's access list.
        /// </summary>
        public bool Can(Operations operation, DocumentRecord document)
        {
            if (_session.UserContext.Roles.SelectMany(r => r.Permissions).Any(p => p.Object == "$root" && (operation & p.Ops) > 0))
                return true;

            // Without a covering "$root" permission, the result comes from the document's ACL
            // checked against the user's role ids.
            return Acl.Check(document, _session.UserContext.RoleIds, operation);
        }

        public bool CanAll(Operations operation)
        {
            return _session.UserContext.Roles.SelectMany(r => r.Permissions).Any(p =>
            {
                // Only "$root" counts here, so "$documents" and table-specific permissions never
                // grant it.
                return (operation & p.Ops) > 0 && p.Object == "$root";
            });
        }
    }
}
