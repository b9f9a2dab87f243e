/*
 * Maps a document type to its collection name. It uses the name from a single
 * DocumentCollectionAttribute, inherited ones included; otherwise it uses the lowercased type name
 * plus "s", so Report gives "reports".
 */
using System;

namespace CaltaBex.Common {
    public static class Conventions {

        public static string GetCollectionName<T>() {
            return GetCollectionName(typeof(T));
        }

        public static string GetCollectionName(Type type) {
            var attrs = type.GetCustomAttributes(typeof(DocumentCollectionAttribute), true);
            if (attrs.Length == 1)
                return ((DocumentCollectionAttribute)attrs[0]).Name;
            return (type.Name + "s").ToLowerInvariant();
        }
    }

}
