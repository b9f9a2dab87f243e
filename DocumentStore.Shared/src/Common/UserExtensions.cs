/*
 * Role checks on a user that compare role names ignoring case and treat a null Roles as no roles.
 * UserRole builds the user's own role name as Role.UserRolePrefix followed by the user's key.
 */
using System;
using System.Linq;

namespace CaltaBex.Common {

    public static class UserExtensions {

        public static bool IsAdmin(this IUser user) {
            return (user.Roles ?? Enumerable.Empty<string>()).Any(r => string.Equals(r, "Administrator", StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsAnonymous(this IUser user) {
            return (user.Roles ?? Enumerable.Empty<string>()).Any(r => string.Equals(r, "Anonymous", StringComparison.OrdinalIgnoreCase));
        }

        public static string UserRole(this IUser user) {
            return Role.UserRolePrefix + user.Key;
        }
    }

}
