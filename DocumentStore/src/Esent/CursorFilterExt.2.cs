/*
 * Restricts an existing cursor to one index range, either entries equal to a key or entries
 * between two keys inclusive. It does this by wrapping the cursor in a FilterCursorImpl whose
 * callback builds keys through makeKey and positions the table.
 */
using System;
using Microsoft.Isam.Esent.Interop;

namespace CaltaBex.Esent {
    static class CursorFilterExt {
        public static ICursor<TMap, T> FilterEquals<TMap, T>(this ICursor<TMap, T> records, string indexName, params object[] values) {
            var cursor = (ICursorImpl<TMap, T>)records;
            var result = new FilterCursorImpl<TMap, T>(cursor, indexName, allowKeyColumnsFetch: true);
            result.SetApplyFilter((sesid, tableid, makeKey) => {
                makeKey(values, KeyType.None);
                // SeekEQ together with SetIndexRange finds the first matching entry and limits
                // later moves to entries equal to the key; false means there is no match.
                return Api.TrySeek(sesid, tableid, SeekGrbit.SeekEQ | SeekGrbit.SetIndexRange);
            });
            return result;
        }

        public static ICursor<TMap, T> FilterBetween<TMap,T>(this ICursor<TMap, T> records, string indexName, params object[] values) {
            if (values.Length % 2 != 0){
                throw new ArgumentException("Expected even number of values");
            }

            // The values hold the start key columns followed by the end key columns, so (1, "a",
            // 5, "z") gives start (1, "a") and end (5, "z").
            int count = values.Length / 2;
            var start = new object[count];
            var end = new object[count];
            Array.Copy(values, start, count);
            Array.Copy(values, count, end, 0, count);

            var cursor = (ICursorImpl<TMap, T>)records;
            var result = new FilterCursorImpl<TMap, T>(cursor, indexName, allowKeyColumnsFetch: true);
            result.SetApplyFilter((sesid, tableid, makeKey) => {
                makeKey(start, KeyType.RangeStart);
                if (!Api.TrySeek(sesid, tableid, SeekGrbit.SeekGE)){
                    return false;
                }
                makeKey(end, KeyType.RangeEnd);
                // The upper limit is set only after a successful seek, so iteration runs from the
                // first entry at or after start up to and including end.
                return Api.TrySetIndexRange(sesid, tableid, SetIndexRangeGrbit.RangeInclusive | SetIndexRangeGrbit.RangeUpperLimit);
            });
            return result;
        }
    }
}
