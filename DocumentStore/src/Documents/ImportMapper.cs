using System;
using System.Collections.Generic;
using System.Linq;
using CaltaBex.Common;

namespace CaltaBex.Documents
{
    /// <summary>
    /// Maps Document Ids during import. Import use this subclass to map dependent ids:
    /// objects should be inserted in a specific order, but for entities from the other side
    /// it's really hard to track each dependency of each linked object. So often we need simply
    /// not to insert a dependent object, but attempt to map them to existing objects.
    /// </summary>
    public class ImportMapper : IImportMapper
    {
        private struct Key
        {
            public readonly string Id;
            public readonly string Collection;

            public Key(string id, string collection)
            {
                if (id == null) throw new ArgumentNullException("id");
                if (collection == null) throw new ArgumentNullException("collection");
                Id = id;
                Collection = collection;
            }

            public bool Equals(Key other)
            {
                // Key equality is ordinal and case-sensitive, while MappedIds matches collections
                // ignoring case.
                return string.Equals(Id, other.Id) && string.Equals(Collection, other.Collection);
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj)) return false;
                return obj is Key && Equals((Key) obj);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    return (Id.GetHashCode()*397) ^ Collection.GetHashCode();
                }
            }
        }

        private readonly Dictionary<Key, DocumentId> _idMapping = new Dictionary<Key, DocumentId>();
        private readonly Func<string, DocumentId> _generateId;

        internal ImportMapper(Func<string, DocumentId> generateId)
        {
            if (generateId == null) throw new ArgumentNullException("generateId");
            _generateId = generateId;
        }

        /// <summary>
        /// An empty id gets a fresh id on every call, and an id without a "$" prefix is returned
        /// unchanged. "$x" is mapped once per (x, collection) and reused, so "$a" seen twice in
        /// "orders" yields the same id.
        /// </summary>
        public DocumentId MapId(string id, string collection)
        {
            if (string.IsNullOrEmpty(id)) return _generateId(collection);
            if (!id.StartsWith("$"))
                return id;

            DocumentId result;
            var key = new Key(id.Substring(1), collection);
            if (!_idMapping.TryGetValue(key, out result))
            {
                ObjectId invalid;
                // If x parses as an ObjectId its string form is kept, otherwise a new id is
                // generated.
                result = ObjectId.TryParse(id.Substring(1), out invalid) ? invalid.ToString() : _generateId(collection);
                _idMapping.Add(key, result);
            }

            return result;
        }

        public string[] MappedIds(string collection)
        {
            // The returned ids lack the "$" prefix.
            return _idMapping.Keys.Where(key => string.Equals(key.Collection, collection, StringComparison.OrdinalIgnoreCase)).Select(key => key.Id).ToArray();
        }
    }
}
