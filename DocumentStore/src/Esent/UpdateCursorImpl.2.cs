/*
 * Implements a writable cursor over one table whose rows map to T. It inserts, replaces and
 * deletes rows and opens column streams, all through the base CursorImpl's connection and table
 * handle. Every write except OpenStream needs an open transaction on the connection. Writes go
 * through UpdateImpl, which prepares an ESENT update, lets a delegate set the columns with the
 * writer the mapper built, saves the update, and returns the saved row's bookmark. The
 * WhereCurrentOf variants first move this cursor to another cursor's bookmark, so they need no
 * current row of their own.
 */
using System;
using System.IO;
using Microsoft.Isam.Esent.Interop;

namespace CaltaBex.Esent
{
    internal class UpdateCursorImpl<T>: CursorImpl<T, T>, IUpdateCursor<T>
    {
        private readonly Action<bool, T> _writer;

        public static UpdateCursorImpl<T> Create(Connection connection, string tableName, string[] columns)
        {
            // Rows are read through a reader the mapper builds over the cursor's table handle. The
            // session argument is not used.
            var mapper = new TableMapper<T>();
            return new UpdateCursorImpl<T>(
                connection,
                tableName,
                mapper,
                (sesid, tableid) => mapper.MakeReader(connection, tableid, null),
                columns);
        }

        private UpdateCursorImpl(
            Connection connection, 
            string tableName,
            TableMapper<T> mapper,
            Func<JET_SESID, JET_TABLEID, Func<T>> mkProj,
            string[] columns)
            : base(connection, tableName, readOnly: false, mapper: mapper, mkProj: mkProj)
        {
            // The writer sets the named columns on the table handle. Its bool argument is true for
            // inserts and false for replacements.
            this._writer = this.TableMapper.MakeUpdater(connection, _idTable, columns);
        }

        public Bookmark Update(T record)
        {
            CheckDisposed();
            CheckTransaction();
            CheckHasCurrency();

            return UpdateImpl(JET_prep.Replace, () => this._writer(false, record));
        }

        public Bookmark Update(UpdateAction<T> action)
        {
            CheckDisposed();
            CheckTransaction();
            CheckHasCurrency();

            return UpdateImpl(
                JET_prep.Replace, () =>
                {
                    // The action gets the current row by ref, and whatever it leaves in the
                    // variable is written back.
                    var current = this.Current;
                    action(ref current);
                    this._writer(false, current);
                });
        }

        public Bookmark UpdateWhereCurrentOf<TAny>(ICursor<T, TAny> cursor, T record)
        {
            CheckDisposed();
            CheckTransaction();

            Goto(cursor.Bookmark);
            return UpdateImpl(JET_prep.Replace, () => _writer(false, record));
        }

        public Bookmark UpdateWhereCurrentOf<TAny>(ICursor<T, TAny> cursor, UpdateAction<T> action)
        {
            CheckDisposed();
            CheckTransaction();

            Goto(cursor.Bookmark);
            return UpdateImpl(
                JET_prep.Replace, () =>
                {
                    var current = this.Current;
                    action(ref current);
                    this._writer(false, current);
                });
        }

        public override Stream OpenStream(string columnName)
        {
            CheckDisposed();
            CheckHasCurrency();

            JET_TABLEID forkTableId;
            string tableName;

            // Opens a second handle on the same table, by name, so the stream's pending update
            // stays separate from updates made through this cursor's own handle.
            Api.JetGetTableInfo(_connection, _idTable, out tableName, JET_TblInfo.Name);
            Api.JetOpenTable(_connection, _connection.Dbid, tableName, null, 0, OpenTableGrbit.None, out forkTableId);
            
            try
            {
                // Moves the second handle to this cursor's bookmark, so the stream edits the same
                // row.
                Api.JetGotoBookmark(_connection, forkTableId, Bookmark.BookmarkData, Bookmark.BookmarkLength);

                var column = Api.GetTableColumnid(_connection, forkTableId, columnName);
                var updateSession = new Update(_connection, forkTableId, JET_prep.Replace);
                // The update is saved and the second handle closed only when the caller disposes
                // the returned stream.
                return new StreamWithDispose(new ColumnStream(_connection, forkTableId, column), () =>
                {
                    updateSession.Save();
                    Api.JetCloseTable(_connection, forkTableId);
                });
            }
            catch
            {
                // Closing the handle also drops an update prepared on it.
                Api.JetCloseTable(_connection, forkTableId);
                throw;
            }
        }

        public Bookmark Insert(T record)
        {
            CheckDisposed();
            CheckTransaction();

            // Insert needs an open transaction but no current row.
            return UpdateImpl(JET_prep.Insert, () => _writer(true, record));
        }

        public void Delete()
        {
            CheckDisposed();
            CheckHasCurrency();
            CheckTransaction();

            Api.JetDelete(_connection, _idTable);
        }

        public void DeleteWhereCurrentOf(ICursor<T, T> cursor)
        {
            CheckDisposed();
            CheckTransaction();

            Goto(cursor.Bookmark);
            Delete();
        }

        private Bookmark UpdateImpl(JET_prep prep, Action action)
        {
            // Sized to the engine maximum so any saved row's bookmark fits; only the first bookmarkLength
            // bytes are used.
            var bookmark = new byte[SystemParameters.BookmarkMost];
            var bookmarkLength = 0;

            try
            {
                using (var update = new Update(_connection, _idTable, prep))
                {
                    action();
                    update.Save(bookmark, bookmark.Length, out bookmarkLength);
                }
            }
            catch (EsentErrorException exp)
            {
                // Duplicate keys and write conflicts with other sessions are raised as
                // ConcurrencyException. Any other ESENT error passes through unchanged.
                if (exp.Error == JET_err.KeyDuplicate || exp.Error == JET_err.WriteConflict)
                {
                    throw new Common.ConcurrencyException(exp.Message, exp);
                }

                throw;
            }

            return new Bookmark(bookmark, bookmarkLength);
        }

        private void CheckTransaction()
        {
            if (!_connection.InTransaction)
            {
                throw new NotSupportedException("You must open a transaction before modification operation");
            }
        }
    }
}
