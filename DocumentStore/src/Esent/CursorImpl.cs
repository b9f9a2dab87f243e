/*
 * Wraps one open ESENT table handle as a forward cursor that returns each row as T, either the
 * full mapped record or a projection of it. The table is opened in the constructor and closed by
 * Dispose. The row reader is built once from makeProjection and reused for every row. _hasCurrent
 * tracks position: it is null before the first move or after Reset, and otherwise holds the result
 * of the last move. Current, Bookmark and OpenStream require it to be true.
 */
using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.Isam.Esent.Interop;

namespace CaltaBex.Esent {
    class CursorImpl<TMap, T> : ICursor<TMap, T>, ICursorImpl<TMap, T>, ICursorImplSimple {
        readonly string _tableName;
        protected readonly Connection _connection;
        protected readonly JET_TABLEID _idTable;
        readonly Func<JET_SESID, JET_TABLEID, Func<T>> _makeProjection;
        readonly Func<T> _getRecord;

        protected readonly TableMapper<TMap> TableMapper;
        bool _disposed;

        protected bool? _hasCurrent;

        /// <summary>
        /// Without a projection, the reader is given null as the column list, and TMap and T are
        /// the same type.
        /// </summary>
        public static CursorImpl<TT, TT> Create<TT>(Connection connection, string tableName, bool isReadonly) {
            var mapper = new TableMapper<TT>();
            return new CursorImpl<TT, TT>(connection, tableName, isReadonly, mapper,
                (sesid, tableid) => mapper.MakeReader(connection, tableid, null));
        }

        public static CursorImpl<T0, T1> Create<T0, T1>(Connection connection, string tableName, bool isReadonly, Expression<Func<T0, T1>> projection) {
            var mapper = new TableMapper<T0>();
            // Only the columns referenced in the projection body are passed to the reader, so a
            // projected row fetches just those.
            var columnList = TableMapper<T0>.RetrieveReferencedColumns(projection.Body).ToList();
            var projectionFn = projection.Compile();

            return new CursorImpl<T0, T1>(connection, tableName, isReadonly, mapper,
                (sesid, tableid) => {
                    // can be shared for all rows in the results.
                    var treader = mapper.MakeReader(connection, tableid, columnList);
                    return () => projectionFn(treader());
                });
        }

        protected CursorImpl(Connection connection, string tableName, bool isReadonly, TableMapper<TMap> mapper,
            Func<JET_SESID, JET_TABLEID, Func<T>> makeProjection){
            _connection = connection;
            var grbit = isReadonly ? OpenTableGrbit.ReadOnly : OpenTableGrbit.None;
            Api.JetOpenTable(connection, connection.Dbid, tableName, null, 0, grbit, out _idTable);
            _tableName = tableName;
            _hasCurrent = null;
            TableMapper = mapper;
            _makeProjection = makeProjection;
            // The reader is built here once per cursor, after the table is open, because it needs
            // the table id.
            _getRecord = makeProjection(_connection, _idTable);
        }

        Connection ICursorImplSimple.Connection {
            get { return _connection; }
        }

        JET_TABLEID ICursorImplSimple.IdTable {
            get { return _idTable; }
        }

        string ICursorImplSimple.TableName {
            get { return _tableName; }
        }

        TableMapper<TMap> ICursorImpl<TMap,T>.Mapper {
            get { return TableMapper; }
        }

        Func<T> ICursorImpl<TMap,T>.GetRecord {
            get { return _getRecord; }
        }

        Func<JET_SESID, JET_TABLEID, Func<T>> ICursorImpl<TMap,T>.MakeProjection {
            get { return _makeProjection; }
        }

        public void Dispose() {
            if (!_disposed) {
                CheckDisposed();
                Api.JetCloseTable(_connection, _idTable);
                _disposed = true;
            }
        }

        public void Reset() {
            CheckDisposed();
            _hasCurrent = null;
        }

        public virtual bool MoveFirst() {
            CheckDisposed();
            _hasCurrent = Api.TryMoveFirst(_connection, _idTable);
            return _hasCurrent.Value;
        }

        public virtual bool MoveNext() {
            CheckDisposed();
            // handle initial call.
            if (!_hasCurrent.HasValue) {
                // A fresh or reset cursor starts at the first row, so its first MoveNext behaves
                // like MoveFirst.
                return MoveFirst();
            }
            _hasCurrent = Api.TryMoveNext(_connection, _idTable);
            return _hasCurrent.Value;
        }

        public T Current {
            get {
                CheckDisposed();
                CheckHasCurrency();
                return _getRecord();
            }
        }

        public Bookmark Bookmark {
            get {
                CheckDisposed();
                CheckHasCurrency();
                // The buffer is sized for the largest possible bookmark, and the actual length is
                // kept alongside the data.
                var data = new byte[SystemParameters.BookmarkMost];
                int actualBookmarkSize;
                Api.JetGetBookmark(_connection, _idTable, data, data.Length, out actualBookmarkSize);
                return new Bookmark(data, actualBookmarkSize);
            }
        }

        public void Goto(Bookmark bookmark) {
            CheckDisposed();
            Api.JetGotoBookmark(_connection, _idTable, bookmark.BookmarkData, bookmark.BookmarkLength);
            // Currency is assumed after the jump because JetGotoBookmark throws on failure rather
            // than returning false.
            _hasCurrent = true;
        }

        public virtual Stream OpenStream(string columnName) {
            CheckDisposed();
            CheckHasCurrency();
            string tableName;
            JET_TABLEID forkTableId;
            // A second read-only handle on the same table is positioned at this row, so the stream
            // stays on that record even if this cursor moves on.
            Api.JetGetTableInfo(_connection, _idTable, out tableName, JET_TblInfo.Name);
            Api.JetOpenTable(_connection, _connection.Dbid, tableName, null, 0, OpenTableGrbit.ReadOnly, out forkTableId);
            Api.JetGotoBookmark(_connection, forkTableId, this.Bookmark.BookmarkData, this.Bookmark.BookmarkLength);
            var columnHandle = Api.GetTableColumnid(_connection, forkTableId, columnName);
            // Disposing the returned stream closes the second table handle, so the caller owns
            // that handle through the stream.
            return new StreamWithDispose(
                new ColumnStream(_connection, forkTableId, columnHandle),
                () => Api.JetCloseTable(_connection, forkTableId));
        }

        protected void CheckDisposed() {
            if (_disposed) {
                throw new ObjectDisposedException("Cursor:" + _tableName);
            }
        }

        protected void CheckHasCurrency() {
            // This rejects both an unpositioned cursor (null) and one that has run off the end
            // (false).
            if (_hasCurrent != true) {
                throw new Exception("No current record is set");
            }
        }
    }
}
