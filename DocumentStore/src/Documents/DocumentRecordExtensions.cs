/*
 * True only when the status, masked with the Temporary flag, equals exactly 1.
 */
using CaltaBex.Common;

namespace CaltaBex.Documents
{
    internal static class DocumentRecordExtensions
    {
        public static bool IsTemporary(this DocumentRecord documentRecord)
        {
            return (documentRecord.Status & (long) DocumentStatus.Temporary) == 1;
        }
    }
}
