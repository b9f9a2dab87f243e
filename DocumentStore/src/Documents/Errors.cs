/*
 * Creates the exceptions used for missing documents or attachments and for refused admin-only or
 * system-record changes.
 */
using CaltaBex.Common;
using System;

namespace CaltaBex.Documents
{
    internal static class Errors
    {
        public static Exception DocumentNotFound<T>(DocumentId id)
        {
            return new DocumentNotFoundException(Conventions.GetCollectionName<T>(), id);
        }

        public static Exception AttachmentNotFound()
        {
            return new DocumentNotFoundException("Attachment not found for specified document");
        }

        /// <summary>
        /// Throws the AccessDeniedException itself rather than returning it, so it is raised even
        /// when the caller ignores the result.
        /// </summary>
        public static Exception NotAdmin()
        {
            throw new AccessDeniedException("You should be an admin to do that!");
        }

        public static Exception SystemRecord(string systemTableName)
        {
            throw new AccessDeniedException($"The record in table '{systemTableName}' cannot be updated (system data).");
        }
    }
}
