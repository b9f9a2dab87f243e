/*
 * Builds and runs read-only queries over an ESENT table whose rows map to T through TableMapper.
 * QueryBuilder collects exact or inclusive range conditions on indexes, plus at most one In
 * condition. When enumeration starts, Execute opens a cursor and turns the conditions into a
 * sequence of bookmarks, then jumps to each bookmark and reads a Record holding the bookmark and
 * the mapped value. One range condition is walked on the main cursor, several are intersected on
 * duplicated cursors, and the In condition is gathered into a set that filters or replaces those
 * results; with no conditions every row is read.
 */
namespace CaltaBex.Esent
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;

    using Microsoft.Isam.Esent.Interop;

    internal static class ConnectionExtension
    {
        /// <summary>
        /// Starts a query on the given connection; nothing touches the database until the result is
        /// enumerated.
        /// </summary>
        public static QueryBuilder<T> Query<T>(this Connection connection, string tableName = null)
        {
            return new QueryBuilder<T>(connection, tableName);
        }
        
        public sealed class QueryBuilder<T>
        {
            /// <summary>
            /// Range conditions to intersect; each Equals and Between call adds one, and no index
            /// name is checked until Execute runs.
            /// </summary>
            private readonly List<IndexBetween> _indexConditions = new List<IndexBetween>();
            private readonly Connection _connection;
            private readonly string _tableName;
            private readonly TableMapper<T> _mapper;
            /// <summary>
            /// The single In condition, or null; a second In call throws instead of replacing it.
            /// </summary>
            private IndexIn _inIdx;

            public QueryBuilder(Connection connection, string tableName)
            {
                _connection = connection;
                _tableName = tableName ?? TableMapper<T>.TableName;
                _mapper = new TableMapper<T>();
            }

            /// <summary>
            /// An exact match is stored as a range whose start and end are the same one-element
            /// key, e.g. Equals("age", 30) becomes [30]..[30].
            /// </summary>
            public QueryBuilder<T> Equals(string indexName, object value)
            {
                _indexConditions.Add(new IndexBetween(indexName, value));
                return this;
            }

            public QueryBuilder<T> Equals(string indexName, object[] multiColumnKey)
            {
                // The composite key array is used as both range start and range end.
                _indexConditions.Add(new IndexBetween(indexName, multiColumnKey));
                return this;
            }

            public QueryBuilder<T> In(string indexName, object[] keys)
            {
                if (_inIdx != null)
                {
                    throw new InvalidOperationException("Only one 'in' condition allowed for expression.");
                }
                _inIdx = new IndexIn(indexName, keys);
                return this;
            }

            public QueryBuilder<T> Between(string indexName, object[] startKey, object[] endKey)
            {
                // Both bounds are inclusive, as set up in TrySetIndexRange.
                _indexConditions.Add(new IndexBetween(indexName, startKey, endKey));
                return this;
            }

            public IEnumerable<T> ToEnumerable()
            {
                // Drops the bookmarks and yields only the mapped values; it stays lazy like
                // Execute.
                return ToEnumerableEnvelopes().Select(enumerableEnvelope => enumerableEnvelope.Value);
            }

            public IEnumerable<Record<T>> ToEnumerableEnvelopes()
            {
                return Execute();
            }

            /// <summary>
            /// An iterator: the table is opened on the first MoveNext and closed in the finally
            /// when enumeration ends or the enumerator is disposed, so callers must finish or
            /// dispose it to release the cursor.
            /// </summary>
            private IEnumerable<Record<T>> Execute()
            {
                var tableId = JET_TABLEID.Nil;
                Api.JetOpenTable(_connection, _connection.Dbid, _tableName, null, 0, OpenTableGrbit.ReadOnly, out tableId);
                try
                {
                    // Null here means no index condition was given, not that the result is empty.
                    IEnumerable<Bookmark> items = (_indexConditions.Count > 0)
                        ? IndexLookup(tableId, _indexConditions)
                        : null;

                    if (_inIdx != null)
                    {
                        var hs = FilterByAny(tableId);
                        // With both kinds of condition, index results are kept only if their
                        // bookmark is also in the In set; with In alone the set itself is the
                        // result, in no particular order.
                        items = (items == null) ? hs : items.Where(hs.Contains);
                    }

                    if (items == null)
                    {
                        // No conditions at all, so the whole table is scanned.
                        using (var enu = GetFullCollection(tableId).GetEnumerator())
                        {
                            while (enu.MoveNext())
                            {
                                var item = enu.Current;
                                yield return item;
                            }
                        }
                    }
                    else
                    {
                        // Materialized before reading because the single-range path walks the same
                        // cursor that JetGotoBookmark moves below; enumerating lazily would lose
                        // the range position after the first jump.
                        items = items.ToArray();
                        // reader() takes no arguments, so it is called right after each
                        // JetGotoBookmark to read the row just reached.
                        var reader = _mapper.MakeReader(_connection, tableId);
                        using (var enu = items.GetEnumerator())
                        {
                            while (enu.MoveNext())
                            {
                                var item = enu.Current;
                                Api.JetGotoBookmark(_connection, tableId, item.BookmarkData, item.BookmarkLength);
                                yield return new Record<T>
                                            {
                                                Bookmark = item,
                                                Value = reader()
                                            };
                            }
                        }
                    }
                }
                finally
                {
                    Api.JetCloseTable(_connection, tableId);
                }
            }

            /// <summary>
            /// One condition uses the main cursor directly and two or more go to IntersectionImpl;
            /// zero is rejected, although Execute only calls this with a non-empty list.
            /// </summary>
            private IEnumerable<Bookmark> IndexLookup(JET_TABLEID tableId, IList<IndexBetween> indexConditions)
            {
                switch (indexConditions.Count)
                {
                    case 0:
                        throw new ArgumentException("No single index defined");
                    case 1:
                        {
                            var indexInfo = indexConditions.First();
                            return GetItemsInRange(tableId, indexInfo.Index, indexInfo.StartKey, indexInfo.EndKey);
                        }
                    default:
                        return IntersectionImpl(_connection, tableId, _mapper, indexConditions);
                }
            }

            /// <summary>
            /// Each condition gets its own duplicate of the table cursor with its range set, and
            /// Api.IntersectIndexes yields the bookmarks present in every range. This is lazy like
            /// its caller, so all duplicated cursors stay open until enumeration finishes.
            /// </summary>
            private static IEnumerable<Bookmark> IntersectionImpl(JET_SESID connection, JET_TABLEID tableId, TableMapper<T> mapper, IList<IndexBetween> indexConditions)
            {
                var indexes = new JET_TABLEID[indexConditions.Count];
                var ok = true;
                try
                {
                    for (int i = 0; i < indexConditions.Count; i++)
                    {
                        Api.JetDupCursor(connection, tableId, out indexes[i], DupCursorGrbit.None);
                        var indexInfo = indexConditions[i];
                        var index = mapper.GetIndex(connection, indexes[i], indexInfo.Index);
                        var makeKey = mapper.MakeMakeKey(index);
                        // Uses &= rather than an early break, so every cursor is duplicated and
                        // set up before the check; one empty range makes the whole intersection
                        // empty.
                        ok &= TrySetIndexRange(connection, makeKey, indexes[i], indexInfo.Index, indexInfo.StartKey, indexInfo.EndKey);
                    }
                    if (!ok)
                    {
                        yield break;
                    }
                    using (var enu = Api.IntersectIndexes(connection, indexes.ToArray()).GetEnumerator())
                    {
                        while (enu.MoveNext())
                        {
                            var item = enu.Current;
                            yield return new Bookmark(item, item.Length);
                        }
                    }
                }
                finally
                {
                    // Closes the duplicated cursors even when setup or intersection stopped
                    // partway.
                    for (int i = 0; i < indexConditions.Count; i++)
                    {
                        if (indexes[i] != JET_TABLEID.Nil)
                        {
                            Api.JetCloseTable(connection, indexes[i]);
                        }
                    }
                }
            }

            /// <summary>
            /// Seeks each In key separately on a duplicate cursor and collects the bookmarks of all
            /// matching entries into a set. Unlike the other lookups this runs eagerly, so the set
            /// is complete before Execute filters with it; keys with no match add nothing.
            /// </summary>
            private HashSet<Bookmark> FilterByAny(JET_TABLEID tableId)
            {
                var tableId2 = JET_TABLEID.Nil;
                var set = new HashSet<Bookmark>();
                try
                {
                    Api.JetDupCursor(_connection, tableId, out tableId2, DupCursorGrbit.None);
                    var index = _mapper.GetIndex(_connection, tableId2, _inIdx.Index);
                    var makeKey = _mapper.MakeMakeKey(index);
                    Api.JetSetCurrentIndex(_connection, tableId2, _inIdx.Index);
                    foreach (var key in _inIdx.Keys)
                    {
                        // SeekEQ with SetIndexRange limits the cursor to entries equal to this
                        // key, so the loop below stops after the last match.
                        if (TrySetIndexEqual(makeKey, tableId2, new[] { key }))
                        {
                            do
                            {
                                var d = Api.GetBookmark(_connection, tableId2);
                                set.Add(new Bookmark(d, d.Length));
                            } while (Api.TryMoveNext(_connection, tableId2));
                        }
                    }
                }
                finally
                {
                    Api.JetCloseTable(_connection, tableId2);
                }
                return set;
            }

            /// <summary>
            /// Walks the main cursor through the inclusive range and yields a bookmark for each
            /// entry; yields nothing when TrySetIndexRange finds no entry.
            /// </summary>
            private IEnumerable<Bookmark> GetItemsInRange(JET_TABLEID tableId, string indexName, object[] startKey, object[] endKey)
            {
                Api.JetSetCurrentIndex(_connection, tableId, indexName);
                var index = _mapper.GetIndex(_connection, tableId, indexName);
                var makeKey = _mapper.MakeMakeKey(index);

                if ( ! TrySetIndexRange(_connection, makeKey, tableId, indexName, startKey, endKey))
                {
                    yield break;
                }

                // The seek already left the cursor on the first entry in range, so it is read
                // before moving.
                do
                {
                    var data1 = Api.GetBookmark(_connection, tableId);
                    yield return new Bookmark(data1, data1.Length);
                } while (Api.TryMoveNext(_connection, tableId));
            }

            /// <summary>
            /// Reads every row from the first record in the cursor's current index, pairing each
            /// value with its bookmark.
            /// </summary>
            private IEnumerable<Record<T>> GetFullCollection(JET_TABLEID tableId)
            {
                var reader = _mapper.MakeReader(_connection, tableId);
                if (Api.TryMoveFirst(_connection, tableId))
                {
                    do
                    {
                        var data = Api.GetBookmark(_connection, tableId);
                        yield return new Record<T>
                                    {
                                        Bookmark = new Bookmark(data, data.Length),
                                        Value = reader()
                                    };
                    } while (Api.TryMoveNext(_connection, tableId));
                }
            }

            /// <summary>
            /// Positions the cursor at the first entry at or above startKey, then limits it
            /// inclusively at endKey. Example: Between("age", [20], [30]) over ages 18, 25, 30, 41
            /// seeks to 25 and stops after 30; over ages 18 and 41 the seek lands on 41, the range
            /// is empty and false is returned. When reset is true, an earlier range is cleared
            /// first.
            /// </summary>
            private static bool TrySetIndexRange(
                JET_SESID sess,
                Action<JET_SESID, JET_TABLEID, object[], KeyType> makeKey,
                JET_TABLEID tableId, string indexName, object[] startKey, object[] endKey, bool reset = false)
            {
                Api.JetSetCurrentIndex(sess, tableId, indexName);
                if (reset)
                {
                    Api.ResetIndexRange(sess, tableId);
                }
                makeKey(sess, tableId, startKey, KeyType.RangeStart);
                if ( ! Api.TrySeek(sess, tableId, SeekGrbit.SeekGE))
                {
                    return false;
                }
                makeKey(sess, tableId, endKey, KeyType.RangeEnd);
                if ( ! Api.TrySetIndexRange(sess, tableId, SetIndexRangeGrbit.RangeInclusive | SetIndexRangeGrbit.RangeUpperLimit))
                {
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Builds a plain key from startKey with KeyType.None and seeks an exact match.
            /// </summary>
            private bool TrySetIndexEqual(Action<JET_SESID, JET_TABLEID, object[], KeyType> makeKey, JET_TABLEID tableId, object[] startKey)
            {
                makeKey(_connection, tableId, startKey, KeyType.None);
                return Api.TrySeek(_connection, tableId, SeekGrbit.SeekEQ | SeekGrbit.SetIndexRange);
            }
        }

        /// <summary>
        /// A row read by a query: the mapped value and the bookmark that locates it.
        /// </summary>
        public class Record<T>
        {
            public T Value;

            public Bookmark Bookmark;
        }

        /// <summary>
        /// A range condition on one index; StartKey and EndKey are both inclusive bounds.
        /// </summary>
        private class IndexBetween
        {
            public readonly string Index;

            public readonly object[] StartKey;

            public readonly object[] EndKey;

            /// <summary>
            /// A single value becomes a one-element key.
            /// </summary>
            public IndexBetween(string name, object key)
                : this(name, new[] { key })
            { }

            public IndexBetween(string name, object[] key)
                : this(name, key, key)
            { }

            public IndexBetween(string name, object[] start, object[] end)
            {
                Index = name;
                StartKey = start;
                EndKey = end;
            }
        }

        /// <summary>
        /// An In condition: an index and the keys, any one of which a row may match on it.
        /// </summary>
        private class IndexIn
        {
            public readonly string Index;

            public readonly object[] Keys;

            public IndexIn(string name, object[] keys)
            {
                Index = name;
                Keys = keys;
            }
        }
    }
}
