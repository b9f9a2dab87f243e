/*
 * Presents the session's user as an IUser together with the user's resolved roles; a null user is
 * replaced by Users.Anonymous. The constructor reads the user's personal role from the role
 * records and throws if it is missing. The full role list is resolved lazily through the session's
 * PermissionsResolver: it adds "Everyone" for users who are not anonymous and appends the personal
 * role. The sorted role ids and the default ACL are each computed once and cached under a lock.
 */
using System;
using System.Globalization;
using System.Linq;
using CaltaBex.Common;
using CaltaBex.Esent;

namespace CaltaBex.Documents
{
    internal sealed class UserContext : IUser
    {
        private readonly DocumentSession _store;
        private readonly Lazy<Role[]> _roles;
        private readonly Role _personalRole;
        private int[] _roleIds;
        private int[] _acl;
        private readonly IUser _currentUser;
        private readonly object _lock = new object();

        public UserContext(DocumentSession store, IUser user)
        {
            _store = store;
            _currentUser = user ?? Users.Anonymous;

            _personalRole = GetUserRole(_currentUser);
            _roles = new Lazy<Role[]>(ResolveUserRoles);
        }

        private Role GetUserRole(IUser user)
        {
            string userName = user.UserRole();
            // Looks up the role records by name index and takes the first user-defined one.
            var record = ((Connection)_store.Connection).Query<RoleRecord>().Equals(RoleRecord.NameIndexName, userName)
                .ToEnumerable().FirstOrDefault(r => r.Type == RoleType.UserDefined);

            if (record != null)
            {
                // OpNames and Perms are parallel arrays, paired by index.
                var perms = record.OpNames.Select((s, i) => new Permission(s, record.Perms[i])).ToArray();
                return new Role(record.Id, record.Name, perms) {Type = record.Type};
            }

            throw new InvalidOperationException("Failed to locate user record for: " + user.Name);
        }

        public bool IsAdmin
        {
            // Checks the user's own role names with an ordinal, case-sensitive match, not the
            // resolved roles.
            get { return _currentUser.Roles.Any(name => string.Equals(name, "Administrator", StringComparison.Ordinal)); }
        }

        public bool IsAnonymous
        {
            get { return _currentUser.Roles.Any(name => string.Equals(name, "Anonymous", StringComparison.Ordinal)); }
        }

        public string Name
        {
            get { return _currentUser.Name; }
        }

        public string Email
        {
            get { return _currentUser.Email; }
        }

        public string Key
        {
            get { return _currentUser.Key; }
        }

        public Role[] Roles
        {
            get { return _roles.Value; }
        }

        string[] IUser.Roles
        {
            get { return Roles.Select(x => x.Name).ToArray(); }
        }

        public int[] RoleIds
        {
            get
            {
                lock (_lock)
                {
                    if (_roleIds != null) return _roleIds;

                    // Each Role.Id is parsed as an integer with the invariant culture, and the
                    // result is sorted ascending, so ids "12" and "3" give [3, 12].
                    var ids = Roles.Select(d => new
                                                       {
                                                           d,
                                                           id = Convert.ToInt32(d.Id, CultureInfo.InvariantCulture)
                                                       })
                        .Select(a => a.id).ToList();
                    return _roleIds = ids.OrderBy(x => x).ToArray();
                }
            }
        }

        public int[] GetDefaultAcl()
        {
            lock (_lock)
            {
                return _acl ?? (_acl = ResolveAcl());
            }
        }

        private int[] ResolveAcl()
        {
            var acl = new System.Collections.Generic.List<int>();
            if (_personalRole != null)
            {
                // The default ACL grants the personal role all operations.
                acl.AddRange(Acl.Split(new[] {AclEntryPacked.Make(_personalRole.Id, Operations.All)}));
            }
            return acl.ToArray();
        }

        private Role[] ResolveUserRoles()
        {
            var roles = _currentUser.Roles;
            // "Everyone" is added unless the user is anonymous or already has it.
            if (!IsAnonymous && !roles.Contains("Everyone"))
            {
                roles = roles.Concat(new[] {"Everyone"}).ToArray();
            }

            System.Collections.Generic.IEnumerable<Role> result = _store.PermissionsResolver.Find(roles);
            if (_personalRole != null)
            {
                result = result.Concat(new[] {_personalRole});
            }

            return result.ToArray();
        }

        public int[] GetAclFor(Operations operation)
        {
            // Makes one packed entry per role id, all for the same operation.
            return
                RoleIds.Select(r => AclEntryPacked.Make(r, operation)).ToArray();
        }
    }
}
