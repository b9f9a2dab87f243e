/*
 * Creates or opens one ESENT table by name and changes its schema: renaming or deleting the table,
 * listing its columns, and adding or removing columns and indexes. The constructor opens the table
 * once, creates it if it is missing, records that in IsNew, and then closes it. Each column or
 * index change goes through UpdateTable. UpdateTable opens its own table handle on the stored
 * session and database, runs the change, and closes the handle even if the change throws. The
 * instance keeps no open handle between calls, so Dispose has nothing to release.
 */
using System;
using Microsoft.Isam.Esent.Interop;
using System.Linq;

namespace CaltaBex.Esent
{
    internal sealed class TableSchema : ITableSchema
    {
        private readonly string _tablename;
        private readonly JET_SESID _sesid;
        private readonly JET_DBID _dbid;

        public TableSchema(string tablename,  JET_SESID sesid, JET_DBID dbid)
        {
            if (string.IsNullOrEmpty(tablename))
            {
                throw new ArgumentNullException("tablename");
            }

            _tablename = tablename;
            _sesid = sesid;
            _dbid = dbid;

            // This runs during construction, so once an instance exists the table exists too.
            IsNew = EnsureTableIsCreated();
        }

        private bool EnsureTableIsCreated()
        {
            var result = false;
            JET_TABLEID tableid;
            if (!Api.TryOpenTable(_sesid, _dbid, _tablename, OpenTableGrbit.None, out tableid))
            {
                // The table is created with 16 initial pages and density 0. JetCreateTable returns
                // an open handle, which is closed below just like the handle from a successful
                // open.
                Api.JetCreateTable(_sesid, _dbid, _tablename, 16, 0, out tableid);
                result = true;
            }

            Api.JetCloseTable(_sesid, tableid);
            return result;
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
            // Autoincrement columns are added with the table opened DenyRead, so other cursors
            // can't read the table while the column is added.
            if (column.IsAutoincrement)
            {
                grbit |= OpenTableGrbit.DenyRead;
            }

            byte[] defValue = null;
            // Escrow-update columns get a four-byte default holding the bytes of Int32 zero, so
            // counter increments start from 0.
            if (column.AcceptEscrowUpdate)
            {
                defValue = BitConverter.GetBytes(0);
            }

            UpdateTable(tableid =>
            {
                JET_COLUMNID columnid;
                Api.JetAddColumn(
                    _sesid,
                    tableid,
                    column.Name,
                    columndef,
                    defValue,
                    defValue == null ? 0 : defValue.Length,
                    out columnid);
            }, grbit);
        }

        public void DeleteColumn(string name)
        {
            UpdateTable(tableid =>
            {
                Api.JetDeleteColumn(_sesid, tableid, name);
            });
        }

        public void CreateIndex(IndexDefinition index)
        {
            var indexDef = InteropConversion.CreateJetIndexDefinition(index);

            UpdateTable(tableid =>
            {
                Api.JetCreateIndex2(_sesid, tableid, new[] { indexDef }, 1);
            });
        }

        public void DeleteIndex(string name)
        {
            UpdateTable(tableid =>
            {
                Api.JetDeleteIndex(_sesid, tableid, name);
            });
        }

        private void UpdateTable(
            Action<JET_TABLEID> block,
            OpenTableGrbit grbit = OpenTableGrbit.None)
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
        {
        }
    }
}
