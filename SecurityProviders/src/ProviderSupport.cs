/*
 * Support code for the storage-backed membership and role providers. It holds their error
 * messages, traces errors, and turns a coded store error into an exception. It also finds users
 * and roles by name or email, ignoring case and taking the first match, and adds small helpers for
 * in-memory filtering, LIKE matching and null-guarded selection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ActiveReports.Server.Documents;
using CaltaBex.Common;
using CaltaBex.Linq;
using Newtonsoft.Json.Linq;

namespace ActiveReports.Server.StorageSecurity
{
    internal static class Resources
    {
        public const string PasswordFormatNotSupported = "The password format is not supported.";
        public const string PasswordResetNotEnabled = "Password reset is not enabled.";
        public const string ResetPasswordCanceledDueToUserNotFound = "The password was not reset: the user was not found.";
        public const string UserNotFound = "The user was not found.";
        public const string HashedPasswordCannotBeUnencoded = "A hashed password can't be decoded.";
        /// <summary>
        /// {0} is filled with the store's description of the failure.
        /// </summary>
        public const string CommunicationError = "The storage could not complete the request: {0}";
        public const string RoleExists = "The role already exists.";
        public const string RoleDoesNotExist = "The role does not exist.";
        public const string PopulatedRoleCannotBeDeleted = "The role has users and can't be deleted.";
        /// <summary>
        /// {0} is the maximum length and {1} the length that was given.
        /// </summary>
        public const string RoleNameOutOfRange = "A role name must have 1 to {0} characters; this one has {1}.";
    }

    internal static class EventLogger
    {
        public static void Write(Exception error, string method, string provider)
        {
            // The exception is written with its ToString, so its type, message and stack go to the
            // configured trace listeners.
            Trace.TraceError("{0}.{1}: {2}", provider, method, error);
        }
    }

    internal static class RestErrorHandler
    {
        /// <summary>A coded error from the store ends the call.</summary>
        public static void ErrorCodeHandle(JObject error)
        {
            // This always throws. Fields are matched ignoring case, so
            // {"error":"Denied","errorCode":403} gives "Denied (403)". A missing field formats as
            // empty.
            throw new InvalidOperationException(string.Format("{0} ({1})",
                error.GetValue("Error", StringComparison.OrdinalIgnoreCase), error.GetValue("ErrorCode", StringComparison.OrdinalIgnoreCase)));
        }
    }

    internal static class SessionLookups
    {
        public static IDocumentEnvelope<User> GetUserByName(this IDocumentSession session, string name)
        {
            // The match ignores case, so "Ann" finds "ann"; when several match, the first one
            // found is returned, or null when none match.
            return session.GetCollection<User>().Find(u => u.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
        }

        public static IDocumentEnvelope<User> GetUserByEmail(this IDocumentSession session, string email)
        {
            // The static string.Equals tolerates a null Email, and a null argument matches users
            // who have no email.
            return session.GetCollection<User>().Find(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
        }

        public static IDocumentEnvelope<Role> GetRoleByName(this IDocumentSession session, string name)
        {
            return session.GetCollection<Role>().Find(r => r.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
        }

        public static IEnumerable<IDocumentEnvelope<T>> Find<T>(this IDocumentSession session)
        {
            return session.GetCollection<T>().Find();
        }

        public static IEnumerable<IDocumentEnvelope<T>> Find<T>(this IDocumentSession session, Func<IDocumentEnvelope<T>, bool> predicate)
        {
            // The predicate is a Func, so every envelope is loaded and then filtered in memory.
            return session.Find<T>().Where(predicate);
        }

        /// <summary>SQL LIKE: % any run of characters, _ any one.</summary>
        public static bool IsLike(this string value, string pattern)
        {
            // A null value is false without calling Like.
            return value != null && QueryMethods.Like(value, pattern);
        }

        public static TR IfNotNull<T, TR>(this T value, Func<T, TR> selector) where T : class
        {
            // A null value skips the selector and gives default(TR): null for reference types, 0
            // for int.
            return value == null ? default(TR) : selector(value);
        }
    }
}
