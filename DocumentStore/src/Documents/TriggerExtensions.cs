/*
 * Gives a session an IsAdmin shortcut that asks its current user.
 */
using CaltaBex.Common;

namespace CaltaBex.Documents {
	static class TriggerExtensions {
		public static bool IsAdmin(this IDocumentSession session) {
			return session.GetCurrentUser().IsAdmin();
		}
	}
}
