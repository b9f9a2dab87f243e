/*
 * Runs ESENT schema changes on one named table through ManagedEsent. The constructor opens the
 * table, creating it if it is missing, and records in IsNew whether it did so. Each change then
 * opens the table just for that call and closes it in a finally block. No handle is kept between
 * calls, so Dispose has nothing to release.
 */
using System;
using System.Linq;
using Microsoft.Isam.Esent.Interop;

namespace CaltaBex.Esent
{
	internal interface ITableSchema : IDisposable
	{
		bool IsNew { get; }
		void Rename(string newName);
		void Delete();
		ColumnInfo[] GetColumns();
		void CreateColumn(ColumnDefinition column);
		void DeleteColumn(string name);
		void CreateIndex(IndexDefinition index);
		void DeleteIndex(string name);
	}

	internal sealed class TableSchema : ITableSchema
	{
		readonly string _tablename;
		readonly JET_SESID _sesid;
		readonly JET_DBID _dbid;

		public TableSchema(string tablename, JET_SESID sesid, JET_DBID dbid)
		{
			// An empty name is rejected here as well as null.
			if (string.IsNullOrEmpty(tablename))
				throw new ArgumentNullException("tablename");
			_tablename = tablename;
			_sesid = sesid;
			_dbid = dbid;

			IsNew = EnsureTableIsCreated();
		}

		/// <summary>
		/// The probe handle and the newly created handle are both closed at once; later calls
		/// reopen the table by name.
		/// </summary>
		private bool EnsureTableIsCreated()
		{
			bool createTable = false;
			JET_TABLEID tableid;
			if (!Api.TryOpenTable(_sesid, _dbid, _tablename, OpenTableGrbit.None, out tableid))
			{
				// JetCreateTable is passed 16 initial pages and density 0, which asks ESENT for
				// its default density.
				Api.JetCreateTable(_sesid, _dbid, _tablename, 16, 0, out tableid);
				createTable = true;
			}
			Api.JetCloseTable(_sesid, tableid);
			return createTable;
		}

		public bool IsNew { get; private set; }

		public void Rename(string newName)
		{
			Api.JetRenameTable(_sesid, _dbid, _tablename, newName);
		}

		public void Delete()
		{
			Api.JetDeleteTable(_sesid, _dbid, _tablename);
		}

		public ColumnInfo[] GetColumns()
		{
			return Api.GetTableColumns(_sesid, _dbid, _tablename).ToArray();
		}

		public void CreateColumn(ColumnDefinition column)
		{
			var columndef = InteropConversion.CreateJetIndexDefinition(column);
			var grbit = OpenTableGrbit.None;
			// The autoincrement column is added with the table opened DenyRead, which keeps other
			// sessions from reading it meanwhile.
			if (column.IsAutoincrement)
				grbit |= OpenTableGrbit.DenyRead;
			byte[] defValue = null;
			if (column.AcceptEscrowUpdate)
			{
				// Escrow-update columns get a four-byte default of Int32 zero; all other columns
				// get no default value.
				defValue = BitConverter.GetBytes(0);
			}
			UpdateTable(tableid =>
			{
				JET_COLUMNID columnId;
				Api.JetAddColumn(_sesid, tableid, column.Name, columndef, defValue, defValue == null ? 0 : defValue.Length, out columnId);
			},
				grbit);
		}

		public void DeleteColumn(string name)
		{
			UpdateTable(tableid => Api.JetDeleteColumn(_sesid, tableid, name));
		}

		public void CreateIndex(IndexDefinition index)
		{
			var indexDef = InteropConversion.CreateJetIndexDefinition(index);

			UpdateTable(tableid => Api.JetCreateIndex2(_sesid, tableid, new[] {indexDef}, 1));
		}

		public void DeleteIndex(string name)
		{
			UpdateTable(tableid => Api.JetDeleteIndex(_sesid, tableid, name));
		}

		/// <summary>
		/// The finally block closes the table even when the block throws, so a failed change leaves
		/// no open table handle.
		/// </summary>
		void UpdateTable(Action<JET_TABLEID> block, OpenTableGrbit grbit = OpenTableGrbit.None)
		{
			JET_TABLEID tableid;
			Api.JetOpenTable(_sesid, _dbid, _tablename, null, 0, grbit, out tableid);
			try
			{
				block(tableid);
			}
			finally
			{
				Api.JetCloseTable(_sesid, tableid);
			}
		}

		public void Dispose()
		{ }
	}
}
