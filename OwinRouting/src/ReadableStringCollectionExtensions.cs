/*
 * Copies an OWIN read-only string collection into a case-insensitive NameValueCollection, one
 * entry per enumerated key.
 */
using Microsoft.Owin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Specialized;

namespace Owin.Routing
{
    internal static class ReadableStringCollectionExtensions
    {
        public static NameValueCollection ToNameValueCollection(this IReadableStringCollection collection)
        {
            // With a case-insensitive comparer, "Id" and "id" name the same entry.
            NameValueCollection nvc = new NameValueCollection(StringComparer.InvariantCultureIgnoreCase);

            // Get returns every value of a key already comma-joined.
            var query = from p in collection
                        select new KeyValuePair<string, string>(p.Key, collection.Get(p.Key));

            foreach (var p in query)
            {
                // Each Add stores one already-joined string, so a key's values arrive as a single
                // comma-separated item.
                nvc.Add(p.Key, p.Value);
            }
            return nvc;
        }
    }
}
