/*
 * Implements ASP.NET role management over a document store: roles are stored as Role documents,
 * while membership is kept in each User document's Roles array rather than in the role. Every
 * storage access runs through DoWithStorage, which lazily gets one session from StoreFactory, logs
 * any failure and rethrows it as a ProviderException. Single role-name arguments are checked by
 * ValidateRoleName before any lookup. Membership lookups and removals match names
 * case-insensitively with the invariant culture.
 */
using System;
using System.Configuration.Provider;
using System.Linq;
using System.Web.Security;
using ActiveReports.Server.Documents;
using ActiveReports.Server.Security;
using CaltaBex.Client;
using CaltaBex.Common;

namespace ActiveReports.Server.StorageSecurity
{
    public sealed class StorageRoleProvider : RoleProvider
    {
        private const int MaxRoleNameLength = 255;

        private const string DefaultName = @"StorageRoleProvider";

        /// <summary>
        /// Created on first access through Store and then reused for every later call on this
        /// provider instance.
        /// </summary>
        private IDocumentSession _store;

        internal IDocumentSession Store
        {
            // Store is read inside DoWithStorage's try block, so a failure while creating the
            // session is logged and wrapped like any other storage error.
            get { return _store ?? (_store = StoreFactory.CreateStore()); }
        }

        public override string ApplicationName { get; set; }

        public override void CreateRole(string roleName)
        {
            ValidateRoleName(roleName);

            // The existence check and the insert are two separate storage calls, and RoleExists
            // logs and wraps its own failures.
            if (RoleExists(roleName))
            {
                throw new ProviderException(Resources.RoleExists);
            }

            // New roles start with an empty permission array.
            DoWithStorage(s => s.Insert(new Role(roleName, new Permission[0]), null), @"CreateRole");
        }

        public override bool DeleteRole(string roleName, bool throwOnPopulatedRole)
        {
            ValidateRoleName(roleName);

            // Lookup, populated check and delete run in one callback, so a missing role or a
            // populated role stops before Delete is reached.
            DoWithStorage(s =>
                {
                    var role = s.GetRoleByName(roleName);

                    if (role == null)
                    {
                        throw new ProviderException(Resources.RoleDoesNotExist);
                    }

                    // A ProviderException thrown inside the storage callback reaches the caller
                    // as it is.
                    if (throwOnPopulatedRole && GetUsersInRole(roleName).Length > 0)
                    {
                        throw new ProviderException(Resources.PopulatedRoleCannotBeDeleted);
                    }

                    s.Delete<Role>(role.Id);
                }, @"DeleteRole");

            // Returns true whenever no exception is thrown; every failure is reported by throwing
            // instead.
            return true;
        }

        public override bool IsUserInRole(string username, string roleName)
        {
            // Role-name validation happens inside GetUsersInRole, so a null or out-of-range role
            // name throws here instead of returning false.
            var users = GetUsersInRole(roleName);

            if (users == null)
            {
                return false;
            }

            // Example: users ["Alice"] and username "ALICE" gives true.
            return users.Contains(username, StringComparer.InvariantCultureIgnoreCase);
        }

        public override string[] GetRolesForUser(string username)
        {
            var user = DoWithStorage(s => s.GetUserByName(username), @"GetRolesForUser");

            if (user == null)
            {
                throw new ProviderException(Resources.UserNotFound);
            }

            // A user without a Roles array yields an empty array, not null.
            return user.Value.Roles ?? new string[0];
        }

        public override bool RoleExists(string roleName)
        {
            ValidateRoleName(roleName);

            return DoWithStorage(s => s.GetRoleByName(roleName) != null, @"RoleExists");
        }

        public override void AddUsersToRoles(string[] usernames, string[] roleNames)
        {
            if (usernames == null)
            {
                throw new ArgumentNullException(@"usernames");
            }

            if (roleNames == null)
            {
                throw new ArgumentNullException(@"roleNames");
            }

            // Users are fetched and updated one at a time; if a later name is not found, the
            // ProviderException ends the loop after earlier users have already been passed to
            // Update.
            DoWithStorage(s =>
                {
                    foreach (var username in usernames)
                    {
                        var userDoc = s.GetUserByName(username);

                        if (userDoc == null)
                        {
                            throw new ProviderException(Resources.UserNotFound);
                        }

                        var user = userDoc.Value;

                        // Distinct drops only exact duplicates: Roles ["A"] plus ["A","B"] gives
                        // ["A","B"]. With no existing Roles the given array is stored as is. Role
                        // names are neither validated nor checked for existence here.
                        user.Roles = user.Roles != null ? user.Roles.Concat(roleNames).Distinct().ToArray() : roleNames;
                        s.Update(userDoc.Id, user, null, false);
                    }
                }, @"AddUsersToRoles");
        }

        public override void RemoveUsersFromRoles(string[] usernames, string[] roleNames)
        {
            if (usernames == null)
            {
                throw new ArgumentNullException(@"usernames");
            }

            if (roleNames == null)
            {
                throw new ArgumentNullException(@"roleNames");
            }

            DoWithStorage(s =>
                {
                    foreach (var username in usernames)
                    {
                        var userDoc = s.GetUserByName(username);

                        if (userDoc == null)
                        {
                            throw new ProviderException(Resources.UserNotFound);
                        }

                        var user = userDoc.Value;

                        // Users without a Roles array are skipped and not updated.
                        if (user.Roles != null)
                        {
                            // Matching ignores case, so removing "admin" also removes "Admin";
                            // Except also collapses any duplicates left in the array.
                            user.Roles = user.Roles.Except(roleNames, StringComparer.InvariantCultureIgnoreCase).ToArray();
                            s.Update(userDoc.Id, user, null, false);
                        }
                    }
                }, @"RemoveUsersFromRoles");
        }

        public override string[] GetAllRoles()
        {
            // Only Regular roles are listed; roles of any other RoleType are left out.
            return DoWithStorage(s => s.Find<Role>().Where(role => role.Value.Type == RoleType.Regular).Select(role => role.Value.Name).ToArray(), @"GetAllRoles");
        }

        public override string[] GetUsersInRole(string roleName)
        {
            ValidateRoleName(roleName);

            // Scans every User document and keeps those whose Roles contain the name regardless of
            // case; users with null Roles never match.
            return DoWithStorage(s => s.Find<User>().Select(x => x.Value).Where(user => user.Roles != null && user.Roles.Contains(roleName, StringComparer.InvariantCultureIgnoreCase)).Select(user => user.Name).ToArray(), @"GetUsersInRole");
        }

        public override string[] FindUsersInRole(string roleName, string usernameToMatch)
        {
            ValidateRoleName(roleName);

            // Narrows users by name with IsLike in the Find filter first, then applies the same
            // role test as GetUsersInRole.
            return DoWithStorage(s => s.Find<User>(userDoc => userDoc.Value.Name.IsLike(usernameToMatch)).Select(x => x.Value).Where(user => user.Roles != null && user.Roles.Contains(roleName, StringComparer.InvariantCultureIgnoreCase)).Select(user => user.Name).ToArray(), @"FindUsersInRole");
        }

        private static void ValidateRoleName(string rolename)
        {
            if (rolename == null)
            {
                throw new ArgumentNullException(@"rolename");
            }

            // An empty name fails the lower bound, so valid names are 1 to 255 characters long.
            if (rolename.Length <= 0 || rolename.Length > MaxRoleNameLength)
            {
                throw new ArgumentException(string.Format(Resources.RoleNameOutOfRange, MaxRoleNameLength, rolename.Length));
            }
        }

        /// <summary>
        /// Runs the callback against the shared session; methodName only labels the event log entry
        /// written on failure.
        /// </summary>
        private void DoWithStorage(Action<IDocumentSession> action, string methodName = "")
        {
            try
            {
                action(Store);
            }
            catch (Exception ex) when (!(ex is ProviderException))
            {
                EventLogger.Write(ex, methodName, DefaultName);

                // Any other exception is logged and rethrown with the inner exception kept; the
                // callback's own ProviderExceptions pass unchanged.
                throw new ProviderException(string.Format(Resources.CommunicationError, ex.Message), ex);
            }
        }

        /// <summary>
        /// Applies the same logging and wrapping as the Action overload, for callbacks that return
        /// a value.
        /// </summary>
        private T DoWithStorage<T>(Func<IDocumentSession, T> action, string methodName = "")
        {
            try
            {
                return action(Store);
            }
            catch (Exception ex) when (!(ex is ProviderException))
            {
                EventLogger.Write(ex, methodName, DefaultName);

                throw new ProviderException(string.Format(Resources.CommunicationError, ex.Message), ex);
            }
        }
    }
}
