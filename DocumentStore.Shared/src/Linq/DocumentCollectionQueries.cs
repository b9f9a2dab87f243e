using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using CaltaBex.Common;

namespace CaltaBex.Linq
{
    public static class DocumentCollectionQueries
    {
        /// <summary>
        /// Finds the documents that match the predicate; the predicate is sent to the collection as
        /// a JSON selector.
        /// </summary>
        public static IEnumerable<IDocumentEnvelope<T>> Find<T>(this IDocumentCollection<T> collection, Expression<Func<T, bool>> predicate)
        {
            if (collection == null)
                throw new ArgumentNullException("collection");
            return collection.Find(FilterTranslator.Translate(predicate));
        }

        /// <summary>
        /// A query over the collection's values; its Where clause becomes the selector.
        /// </summary>
        public static IQueryable<T> AsQueryable<T>(this IDocumentCollection<T> collection)
        {
            return new Queryable<T>(new QueryProviderImpl<T>(collection));
        }
    }
}
