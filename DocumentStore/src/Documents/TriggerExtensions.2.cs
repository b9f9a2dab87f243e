/*
 * Tells whether a session's current user is an administrator, as the system-data trigger checks.
 */
using CaltaBex.Common;

namespace CaltaBex.Documents {
    static class TriggerExtensions {
        public static bool IsAdmin(this IDocumentSession session) {
            IUser user = session.GetCurrentUser();
            return user.IsAdmin();
        }
    }
}
