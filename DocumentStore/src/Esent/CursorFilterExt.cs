/*
 * Narrows a cursor to records matching an index key by wrapping it in a FilterCursorImpl with a
 * delegate that seeks and sets an index range; the passed cursor must implement ICursorImpl or the
 * cast throws.
 */
using System;
using Microsoft.Isam.Esent.Interop;

namespace CaltaBex.Esent {
    internal static class CursorFilterExt {
        public static ICursor<TMap, T> FilterEquals<TMap, T>(this ICursor<TMap, T> records, string indexName, params object[] values) {
            var cursor = new FilterCursorImpl<TMap, T>((ICursorImpl<TMap, T>)records, indexName, true);
            cursor.SetApplyFilter((cn, tbl, makeKey) => {
                makeKey(values, KeyType.None);
                return Api.TrySeek(cn, tbl, SeekGrbit.SeekEQ | SeekGrbit.SetIndexRange);
            });
            return cursor;
        }

        public static ICursor<TMap, T> FilterBetween<TMap, T>(this ICursor<TMap, T> records, string indexName, params object[] values) {
            if ((values.Length % 2) != 0)
                throw new ArgumentException("Expected even number of values");

            // The first half of values forms the start key and the second half the end key; for
            // example, {1, "a", 5, "z"} gives {1, "a"} to {5, "z"}.
            int halfLen = values.Length / 2;
            var start = new object[halfLen];
            var end = new object[halfLen];

            Array.Copy(values, start, halfLen);
            Array.Copy(values, halfLen, end, 0, halfLen);

            var cursor = new FilterCursorImpl<TMap, T>((ICursorImpl<TMap, T>)records, indexName, true);
            cursor.SetApplyFilter((cn, tbl, makeKey) => {
                makeKey(start, KeyType.RangeStart);
                if (!Api.TrySeek(cn, tbl, SeekGrbit.SeekGE))
                    return false;

                makeKey(end, KeyType.RangeEnd);
                // The upper limit includes the end key; false means no record lies in the range.
                return Api.TrySetIndexRange(cn, tbl, SetIndexRangeGrbit.RangeInclusive | SetIndexRangeGrbit.RangeUpperLimit);
            });
            return cursor;
        }
    }
}
