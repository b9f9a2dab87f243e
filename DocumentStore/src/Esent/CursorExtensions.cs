/*
 * Scans a cursor forward until the current item satisfies a predicate, leaving it on that item;
 * Begin first resets, Current continues from where it is, and End is rejected.
 */
using System;
using System.IO;

namespace CaltaBex.Esent {
    internal static class CursorExtensions {
        public static bool Seek<TMap, T>(this ICursor<TMap, T> cursor, SeekOrigin origin, Predicate<T> predicate) {
            if (origin == SeekOrigin.Begin)
                cursor.Reset();

            if (origin == SeekOrigin.End)
                throw new InvalidOperationException("Reverse seek is not supported yet");

            while (cursor.MoveNext()) {
                if (predicate(cursor.Current))
                    return true;
            }

            return false;
        }
    }
}
