/*
 * Adds write operations to an ESENT table cursor: replacing, inserting and deleting rows, and
 * writing a single column through a stream. Each modifying method checks that the cursor is not
 * disposed and that the connection has an open transaction. It then positions on a row, either the
 * current one or another cursor's bookmark, and most writes go through UpdateImpl. UpdateImpl
 * prepares the ESENT update, runs the record writer, saves, and returns the saved row's bookmark.
 * OpenStream instead opens a second handle on the same table and leaves its replace pending until
 * the returned stream is disposed.
 */
using System;
using System.IO;
using Microsoft.Isam.Esent.Interop;
using CaltaBex.Common;

namespace CaltaBex.Esent
{
	internal class UpdateCursorImpl<T> : CursorImpl<T, T>, IUpdateCursor<T>
	{
		/// <summary>
		/// Built once from the given column list; its flag is true for inserts and false for
		/// replacements.
		/// </summary>
		private readonly Action<bool, T> _writer;

		public static UpdateCursorImpl<T> Create(Connection connection, string tableName, string[] columns)
		{
			TableMapper<T> mapper = new TableMapper<T>();
			return new UpdateCursorImpl<T>(connection, tableName,
				mapper, (sesid, tableid) => mapper.MakeReader(connection, tableid, null),
				columns);
		}

		private UpdateCursorImpl(Connection connection, string tableName, TableMapper<T> mapper, Func<JET_SESID, JET_TABLEID, Func<T>> mkProj, string[] columns) : base(connection, tableName, false, mapper, mkProj)
		{
			_writer = TableMapper.MakeUpdater(connection, _idTable, columns);
		}

		public Bookmark Update(T record)
		{
			CheckDisposed();
			CheckTransaction();
			CheckHasCurrency();
			return UpdateImpl(JET_prep.Replace, () => _writer(false, record));
		}

		public Bookmark Update(UpdateAction<T> action)
		{
			CheckDisposed();
			CheckTransaction();
			CheckHasCurrency();
			return UpdateImpl(JET_prep.Replace, () =>
			{
				// Current is read after the Replace is prepared, so the action edits a copy of the
				// stored row by ref before it is written back.
				T rec = Current;
				action(ref rec);
				_writer(false, rec);
			});
		}

		public Bookmark UpdateWhereCurrentOf<TAny>(ICursor<T, TAny> cursor, T record)
		{
			CheckDisposed();
			CheckTransaction();
			// Currency is not checked here; Goto takes the position from the other cursor's
			// bookmark.
			Goto(cursor.Bookmark);
			return UpdateImpl(JET_prep.Replace, () => _writer(false, record));
		}

		public Bookmark UpdateWhereCurrentOf<TAny>(ICursor<T, TAny> cursor, UpdateAction<T> action)
		{
			CheckDisposed();
			CheckTransaction();
			Goto(cursor.Bookmark);
			return UpdateImpl(JET_prep.Replace, () =>
			{
				T rec = Current;
				action(ref rec);
				_writer(false, rec);
			});
		}

		public override Stream OpenStream(string columnName)
		{
			CheckDisposed();
			CheckHasCurrency();
			string tableName;
			Api.JetGetTableInfo(_connection, _idTable, out tableName, JET_TblInfo.Name);
			JET_TABLEID forkTableId;
			Api.JetOpenTable(_connection, _connection.Dbid, tableName, null, 0, OpenTableGrbit.None, out forkTableId);
			try
			{
				Api.JetGotoBookmark(_connection, forkTableId, Bookmark.BookmarkData, Bookmark.BookmarkLength);
				JET_COLUMNID columnId = Api.GetTableColumnid(_connection, forkTableId, columnName);

				var updateSession = new Update(_connection, forkTableId, JET_prep.Replace);
				var columnStream = new ColumnStream(_connection, forkTableId, columnId);
				// Disposing the returned stream saves the pending replace and then closes the
				// second handle.
				return new StreamWithDispose(columnStream, () =>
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

		Bookmark UpdateImpl(JET_prep prep, Action action)
		{
			// Sized to the largest bookmark ESENT can return; Save reports the real length, which
			// the Bookmark keeps.
			var bookmark = new byte[SystemParameters.BookmarkMost];
			int bookmarkSize = 0;

			try
			{
				using (var updateSession = new Update(_connection, _idTable, prep))
				{
					action();
					// Save must come before the using block ends, since disposing an unsaved
					// Update cancels it.
					updateSession.Save(bookmark, bookmark.Length, out bookmarkSize);
				}
			}
			catch (EsentErrorException exception)
			{
				// Duplicate-key and write-conflict failures become ConcurrencyException with the
				// original as inner exception; other ESENT errors propagate unchanged.
				if (exception.Error == JET_err.KeyDuplicate || exception.Error == JET_err.WriteConflict)
					throw new ConcurrencyException(exception.Message, exception);
				throw;
			}

			return new Bookmark(bookmark, bookmarkSize);
		}

		void CheckTransaction()
		{
			if (!_connection.InTransaction)
				throw new NotSupportedException(
					"You must open a transaction before modification operation");
		}
	}
}
