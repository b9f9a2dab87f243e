/*
 * Shorthand overloads on IDocumentCollection<T> that pass null for the content writer, plus a bulk
 * Remove that removes the given ids one at a time.
 */
namespace CaltaBex.Common {
    public static class DocumentCollectionExtensions {

        public static void Update<T>(this IDocumentCollection<T> collection, DocumentId id, T document, string comment = "", bool newVersion = false) {
            collection.Update(id, document, null, comment, newVersion);
        }

        public static DocumentId Add<T>(this IDocumentCollection<T> collection,
                                        T document, string comment = "", DocumentStatus status = DocumentStatus.None) {
            return collection.Add(document, null, comment, status);
        }

        /// <summary>
        /// Removes each document it finds and returns how many it removed.
        /// </summary>
        public static int Remove<T>(this IDocumentCollection<T> collection, DocumentId[] ids) {
            var removed = 0;
            foreach (var id in ids) {
                // Only a missing document is skipped; any other exception propagates, the earlier
                // removals stay done, and their count is lost.
                try {
                    collection.Remove(id);
                    removed++;
                }
                catch (DocumentNotFoundException) {
                }
            }
            return removed;
        }
    }
}
