/*
 * Wraps another cursor and hides the records that fail a predicate: MoveNext advances the inner
 * cursor until a record passes, and MoveFirst resets and does the same. Every other member,
 * including position, streams and the ESENT table details, passes straight through to the wrapped
 * cursor, which this wrapper also disposes.
 */
using System;
using System.IO;
using CaltaBex.Esent;

namespace CaltaBex.Documents
{
    internal class FilteredCursor<T> : ICursor<T,T>, ICursorImpl<T, T>
    {
        private readonly ICursor<T, T> _cursor;
        private readonly Predicate<T> _predicate;

        public FilteredCursor(ICursor<T, T> cursor, Predicate<T> predicate) {
            _cursor = cursor;
            _predicate = predicate;
        }

        public void Dispose()
        {
            _cursor.Dispose();
        }

        public void Reset()
        {
            _cursor.Reset();
        }

        /// <summary>
        /// Reset comes first so the search starts from the beginning even if the cursor was already
        /// moved.
        /// </summary>
        public bool MoveFirst()
        {
            Reset();
            return MoveNext();
        }

        /// <summary>
        /// Skips failing records one at a time and returns false once the inner cursor runs out, so
        /// with no match at all it reads to the end.
        /// </summary>
        public bool MoveNext()
        {
            while (_cursor.MoveNext())
            {
                if (_predicate(_cursor.Current)) return true;
            }
            return false;
        }

        /// <summary>
        /// After MoveNext or MoveFirst returned true, this is a record that passed the predicate.
        /// </summary>
        public T Current
        {
            get { return _cursor.Current; }
        }

        public Bookmark Bookmark
        {
            get { return _cursor.Bookmark; }
        }

        public void Goto(Bookmark bookmark)
        {
            _cursor.Goto(bookmark);
        }

        public Stream OpenStream(string columnName)
        {
            return _cursor.OpenStream(columnName);
        }

        /// <summary>
        /// The ICursorImpl members need the wrapped cursor to implement ICursorImpl as well;
        /// otherwise the cast throws InvalidCastException when one of them is read.
        /// </summary>
        private ICursorImpl<T, T> Impl { get { return (ICursorImpl<T, T>) _cursor ; } }

        #region Implementation of ICursorImpl<T,T>

        public Connection Connection
        {
            get { return Impl.Connection; }
        }

        public Microsoft.Isam.Esent.Interop.JET_TABLEID IdTable
        {
            get { return Impl.IdTable; }
        }

        public string TableName
        {
            get { return Impl.TableName; }
        }

        public TableMapper<T> Mapper
        {
            get { return Impl.Mapper; }
        }

        public Func<T> GetRecord
        {
            get { return Impl.GetRecord; }
        }

        public Func<Microsoft.Isam.Esent.Interop.JET_SESID, Microsoft.Isam.Esent.Interop.JET_TABLEID, Func<T>> MakeProjection
        {
            get { return Impl.MakeProjection; }
        }
        #endregion
    }


}
