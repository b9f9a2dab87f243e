/*
 * Advances a cursor until the predicate holds for its current item, returning true there or false
 * when the cursor runs out; Begin restarts from the start, Current continues, End throws.
 */
namespace CaltaBex.Esent
{
    using System;
    using System.IO;

    internal static class CursorExtensions
    {
        public static bool Seek<TMap, T>(this ICursor<TMap, T> cursor, SeekOrigin origin, Predicate<T> predicate)
        {
            if (origin == SeekOrigin.Begin)
            {
                cursor.Reset();
            }

            if (origin == SeekOrigin.End)
            {
                throw new InvalidOperationException("Reverse seek is not supported yet");
            }

            while (cursor.MoveNext())
            {
                if (predicate(cursor.Current))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
