/*
 * Builds and runs read-only queries over a mapped table by combining index conditions into a set
 * of record bookmarks. Equals and Between add range conditions that are intersected, In adds at
 * most one set of keys whose matches filter that result, and with no condition at all the whole
 * table is read. Execution is lazy: the table opens when enumeration starts, each matching record
 * is reached by its bookmark and read through the TableMapper, and the table closes when
 * enumeration ends or is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Isam.Esent.Interop;

namespace CaltaBex.Esent {
    internal static class ConnectionExtension {
        public static QueryBuilder<T> Query<T>(this Connection connection, string tableName = null) {
            return new QueryBuilder<T>(connection, tableName);
        }

        public sealed class QueryBuilder<T> {
            private readonly Connection _connection;
            private readonly string _tableName;
            private readonly TableMapper<T> _mapper;

            /// <summary>
            /// Holds the single optional 'in' condition; null means none was added.
            /// </summary>
            private IndexIn _inIdx;
            /// <summary>
            /// Range conditions; more than one is answered by intersecting the indexes.
            /// </summary>
            private readonly List<IndexBetween> _indexConditions = new List<IndexBetween>();

            public QueryBuilder(Connection connection, string tableName) {
                _connection = connection;
                _tableName = tableName ?? TableMapper<T>.TableName;
                _mapper = new TableMapper<T>();
            }

            public QueryBuilder<T> Equals(string indexName, object value) {
                _indexConditions.Add(new IndexBetween(indexName, value));
                return this;
            }

            public QueryBuilder<T> Equals(string indexName, object[] multiColumnKey) {
                _indexConditions.Add(new IndexBetween(indexName, multiColumnKey));
                return this;
            }

            public QueryBuilder<T> In(string indexName, object[] keys) {
                if (_inIdx != null)
                    throw new InvalidOperationException("Only one 'in' condition allowed for expression.");

                _inIdx = new IndexIn(indexName, keys);
                return this;
            }

            public QueryBuilder<T> Between(string indexName, object[] startKey, object[] endKey) {
                _indexConditions.Add(new IndexBetween(indexName, startKey, endKey));
                return this;
            }

            public IEnumerable<T> ToEnumerable() {
                return ToEnumerableEnvelopes().Select(enumerableEnvelope => enumerableEnvelope.Value);
            }

            public IEnumerable<Record<T>> ToEnumerableEnvelopes() {
                return Execute();
            }

            private IEnumerable<Record<T>> Execute() {
                JET_TABLEID tableId;
                Api.JetOpenTable(_connection, _connection.Dbid, _tableName, null, 0, OpenTableGrbit.ReadOnly,
                    out tableId);
                try {
                    IEnumerable<Bookmark> items = _indexConditions.Count > 0
                        ? IndexLookup(tableId, _indexConditions)
                        : null;

                    if (_inIdx != null) {
                        var inFilter = FilterByAny(tableId);
                        // The 'in' matches are kept in a HashSet, so when range conditions are
                        // present they act as a membership filter that relies on Bookmark's
                        // byte-wise equality and hash code.
                        items = items == null ? inFilter : items.Where(inFilter.Contains);
                    }

                    if (items == null) {
                        foreach (var record in GetFullCollection(tableId))
                            yield return record;

                        yield break;
                    }

                    // With one condition the bookmarks come lazily from tableId itself, so they
                    // must all be collected before JetGotoBookmark moves that same cursor.
                    items = items.ToArray(); // need to preallocate this, as we might have scope issues when accessing database

                    var read = _mapper.MakeReader(_connection, tableId, null);
                    foreach (Bookmark item in items) {
                        Api.JetGotoBookmark(_connection, tableId, item.BookmarkData, item.BookmarkLength);
                        yield return new Record<T> { Bookmark = item, Value = read() };
                    }
                } finally {
                    // Runs when the enumeration finishes or its enumerator is disposed early, so
                    // the read-only table stays open only while records are being consumed.
                    Api.JetCloseTable(_connection, tableId);
                }
            }


            private IEnumerable<Bookmark> IndexLookup(JET_TABLEID tableId, IList<IndexBetween> indexConditions) {
                int len = indexConditions.Count;
                // Execute only calls this with at least one condition; one range is walked on the
                // main cursor, while several need separate duplicated cursors.
                switch (len) {
                    case 0:
                        throw new ArgumentException("No single index defined");
                    case 1:
                        IndexBetween indexBetween = indexConditions.First();
                        return GetItemsInRange(tableId, indexBetween.Index, indexBetween.StartKey, indexBetween.EndKey);
                    default:
                        return IntersectionImpl(_connection, tableId, _mapper, indexConditions);
                }
            }

            private static IEnumerable<Bookmark> IntersectionImpl(JET_SESID connection, JET_TABLEID tableId,
                TableMapper<T> mapper, IList<IndexBetween> indexConditions) {
                // One duplicated cursor per condition, because each needs its own current index
                // and range for the intersection.
                var tables = new JET_TABLEID[indexConditions.Count];
                try {
                    bool valid = true;
                    for (int i = 0; i < indexConditions.Count; i++) {
                        Api.JetDupCursor(connection, tableId, out tables[i], DupCursorGrbit.None);
                        IndexBetween pair = indexConditions[i];
                        IndexInfo idxI = mapper.GetIndex(connection, tables[i], pair.Index);
                        var makeKey = mapper.MakeMakeKey(idxI);
                        // &= still evaluates each call, so every cursor is opened and given its
                        // range even after one fails.
                        valid &= TrySetIndexRange(connection, makeKey, tables[i], pair.Index,
                            pair.StartKey, pair.EndKey);
                    }

                    // If any range holds no records, the intersection is empty and nothing is
                    // yielded.
                    if (!valid)
                        yield break;

                    foreach (byte[] bookmark in Api.IntersectIndexes(connection, tables.ToArray())) {
                        yield return new Bookmark(bookmark, bookmark.Length);
                    }
                } finally {
                    // Closes the duplicated cursors, skipping entries equal to Nil; the caller's
                    // tableId is not closed here.
                    for (int i = 0; i < indexConditions.Count; i++) {
                        if (tables[i] != JET_TABLEID.Nil)
                            Api.JetCloseTable(connection, tables[i]);
                    }
                }
            }


            /// <summary>
            /// Collects bookmarks for every record whose key on the 'in' index equals any of the
            /// keys, using a duplicate cursor so the main cursor's position and index are left
            /// alone; keys matching the same record add it only once.
            /// </summary>
            private HashSet<Bookmark> FilterByAny(JET_TABLEID tableId) {
                JET_TABLEID tempTableId = JET_TABLEID.Nil;
                var items = new HashSet<Bookmark>();

                try {
                    Api.JetDupCursor(_connection, tableId, out tempTableId, DupCursorGrbit.None);
                    IndexInfo indexInfo = _mapper.GetIndex(_connection, tempTableId, _inIdx.Index);
                    var makeKey = _mapper.MakeMakeKey(indexInfo);

                    Api.JetSetCurrentIndex(_connection, tempTableId, _inIdx.Index);

                    foreach (object key in _inIdx.Keys) {
                        // An equality seek with SetIndexRange limits the cursor to that key, so
                        // the loop below stops after the last entry carrying it.
                        if (TrySetIndexEqual(makeKey, tempTableId, new[] { key })) {
                            do {
                                byte[] bookmark = Api.GetBookmark(_connection, tempTableId);
                                items.Add(new Bookmark(bookmark, bookmark.Length));
                            } while (Api.TryMoveNext(_connection, tempTableId));
                        }
                    }
                } finally {
                    Api.JetCloseTable(_connection, tempTableId);
                }

                return items;
            }

            /// <summary>
            /// Walks the main cursor over an inclusive key range; for example, start {30} and end
            /// {40} yields entries from the first key at or above 30 through the last key at or
            /// below 40, or nothing if that range is empty.
            /// </summary>
            private IEnumerable<Bookmark> GetItemsInRange(JET_TABLEID tableId, string indexName, object[] startKey,
                object[] endKey) {
                Api.JetSetCurrentIndex(_connection, tableId, indexName);
                var indexInfo = _mapper.GetIndex(_connection, tableId, indexName);
                var makeKey = _mapper.MakeMakeKey(indexInfo);

                if (!TrySetIndexRange(_connection, makeKey, tableId, indexName, startKey, endKey)) yield break;
                do {
                    var bookmark = Api.GetBookmark(_connection, tableId);
                    yield return new Bookmark(bookmark, bookmark.Length);
                } while (Api.TryMoveNext(_connection, tableId));
            }

            private IEnumerable<Record<T>> GetFullCollection(JET_TABLEID tableId) {
                var read = _mapper.MakeReader(_connection, tableId, null);
                // An empty table yields nothing; otherwise records come in the order of the
                // cursor's current index.
                if (!Api.TryMoveFirst(_connection, tableId)) yield break;
                do {
                    var bookmark = Api.GetBookmark(_connection, tableId);
                    yield return new Record<T> { Bookmark = new Bookmark(bookmark, bookmark.Length), Value = read() };
                } while (Api.TryMoveNext(_connection, tableId));
            }

            /// <summary>
            /// Positions on the first entry at or above startKey and limits the cursor to entries
            /// up to and including endKey; returns false when no entry lies in that range.
            /// </summary>
            private static bool TrySetIndexRange(JET_SESID sess, Action<JET_SESID, JET_TABLEID, object[], KeyType> makeKey, JET_TABLEID tableId, string indexName, object[] startKey, object[] endKey, bool reset = false) {
                Api.JetSetCurrentIndex(sess, tableId, indexName);
                // When reset is true, an existing range on the cursor is dropped before the new
                // one is set.
                if (reset) 
                    Api.ResetIndexRange(sess, tableId);
                

                makeKey(sess, tableId, startKey, KeyType.RangeStart);

                // No entry at or above the start key means the range is empty.
                if (!Api.TrySeek(sess, tableId, SeekGrbit.SeekGE))
                    return false;

                makeKey(sess, tableId, endKey, KeyType.RangeEnd);

                if (!Api.TrySetIndexRange(sess, tableId, SetIndexRangeGrbit.RangeUpperLimit | SetIndexRangeGrbit.RangeInclusive))
                    return false;

                return true;
            }

            private bool TrySetIndexEqual(Action<JET_SESID, JET_TABLEID, object[], KeyType> makeKey, JET_TABLEID tableId, object[] startKey) {
                makeKey(_connection, tableId, startKey, KeyType.None);
                return Api.TrySeek(_connection, tableId, SeekGrbit.SeekEQ | SeekGrbit.SetIndexRange);
            }
        }

        private class IndexBetween {
            public readonly string Index;
            public readonly object[] StartKey;
            public readonly object[] EndKey;

            /// <summary>
            /// A single value becomes a one-element key used as both start and end; for example,
            /// Equals("Age", 30) gives the range {30} to {30}.
            /// </summary>
            public IndexBetween(string name, object key) : this(name, new[] { key }) {
            }

            public IndexBetween(string name, object[] key) : this(name, key, key) {
            }

            public IndexBetween(string name, object[] start, object[] end) {
                Index = name;
                StartKey = start;
                EndKey = end;
            }
        }

        private class IndexIn {
            public readonly string Index;
            public readonly object[] Keys;

            public IndexIn(string name, object[] keys) {
                Index = name;
                Keys = keys;
            }
        }

        /// <summary>
        /// Pairs a read value with the bookmark of the record it came from.
        /// </summary>
        public class Record<T> {
            public T Value;
            public Bookmark Bookmark;
        }
    }
}
