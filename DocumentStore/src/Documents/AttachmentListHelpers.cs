namespace CaltaBex.Documents
{
    internal static class AttachmentListHelpers
    {
        /// <summary>
        /// returns an array holding only <paramref name="id"/>, or the existing list when <paramref name="id"/> is null
        /// </summary>
        public static int[] ReplaceAttachment(this int[] attachments, int? id)
        {
            // A null list with a null id also yields an empty array.
            return !id.HasValue ? attachments ?? new int[0] : new[] { id.Value };
        }
        /// <summary>
        /// A null id gives an empty array rather than null, so callers can enumerate the result
        /// directly.
        /// </summary>
        public static int[] ToAttachmentList(this int? id)
        {
            return !id.HasValue ? new int[0] : new[] { id.Value };
        }
    }

}
