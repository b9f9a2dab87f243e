/*
 * Wraps one ESENT session and an open database handle, and is the entry point for transactions and
 * cursors over that database. Cursors and schema objects are created against this connection's
 * session and database id, and table names left blank are resolved from the mapped type. At most
 * one transaction is tracked at a time, and disposing closes the database, ends the session and
 * then raises Disposed.
 */
using System;
using System.Linq;
using Microsoft.Isam.Esent.Interop;

namespace CaltaBex.Esent {
    internal class Connection : IConnection, IDisposable {
        private readonly Session _session;
        private JET_DBID _dbid;
        private bool _isDisposed;
        private Transaction _transaction;

        /// <summary>
        /// Raised from Dispose after the database is closed and the session ended, letting an owner
        /// drop this connection.
        /// </summary>
        public event Action<Connection> Disposed;


        public Connection(Session session, JET_DBID dbId) {
            _session = session;
            _dbid = dbId;
        }

        public bool InTransaction {
            get { return _transaction != null && _transaction.InTransaction; }
        }

        public Session Session {
            get {
                CheckNotDisposed();
                return _session;
            }
        }

        public JET_DBID Dbid {
            get {
                CheckNotDisposed();
                return _dbid;
            }
        }

        public void Dispose()
        {
            if (!_isDisposed)
            {
                // Closing the database is done through the session, so it must happen before the
                // session is ended.
                Api.JetCloseDatabase(_session, _dbid, CloseDatabaseGrbit.None);
                _session.End();
                _dbid = JET_DBID.Nil;

                var handler = Disposed;
                if (handler != null)
                    handler(this);

                _isDisposed = true;
            }
            GC.SuppressFinalize(this);
        }

        public ITransaction BeginTransaction() {
            // Only the latest transaction is tracked; once it is no longer active, a new one may
            // be started and replaces it.
            if (InTransaction)
                throw new InvalidOperationException("Already in transaction");

            string transactionName = string.Format("{0}-{1}", "Esent", DateTime.Now);
            var result = new Transaction(_session, transactionName);
            _transaction = result;
            return result;
        }

        public IConnection UsingTransaction(Action block) {
            return UsingTransaction(block, CommitOptions.Durable);
        }

        public IConnection UsingLazyTransaction(Action block) {
            return UsingTransaction(block, CommitOptions.Fast);
        }

        public ITableSchema OpenSchema(string tablename) {
            return new TableSchema(tablename, _session, _dbid);
        }

        public ICursor<T, T> Open<T>(string tableName) {
            // An empty or whitespace name falls back to the table name from TableMapper<T>.
            return CursorImpl<T, T>.Create<T>(this, GetTableName<T>(tableName), true);
        }

        private static string GetTableName<T>(string tableName) {
            return string.IsNullOrWhiteSpace(tableName) ? TableMapper<T>.TableName : tableName;
        }

        public ICursor<TMap, T> Open<TMap, T>(string tableName, System.Linq.Expressions.Expression<Func<TMap, T>> projection) {
            return CursorImpl<TMap, T>.Create<TMap, T>(this, GetTableName<TMap>(tableName), true, projection);
        }

        public ICursor<TMap, T> Open<TMap, T>(System.Linq.Expressions.Expression<Func<TMap, T>> projection) {
            return Open<TMap, T>(null, projection);
        }

        public ICursor<T, T> Open<T>()
        {
            return Open<T>(null);
        }

        public IUpdateCursor<T> OpenForUpdate<T>(string tableName, params string[] columns) {
            if (string.IsNullOrWhiteSpace(tableName))
            {
                // Unlike Open, the name here comes from a MapTableAttribute on T, or from the
                // type's own name when the attribute is absent.
                var att =  typeof(T).GetCustomAttributes(typeof (MapTableAttribute), true).Cast<MapTableAttribute>().FirstOrDefault();
               tableName = att != null ? att.Name : typeof(T).Name;
            }

            return UpdateCursorImpl<T>.Create(this, tableName, columns);
        }

        public IUpdateCursor<T> OpenForUpdate<T>() {
            return OpenForUpdate<T>(null);
        }

        /// <summary>
        /// Goes through the Session property, so converting a disposed connection throws
        /// InvalidOperationException.
        /// </summary>
        public static implicit operator JET_SESID(Connection connection) {
            return connection.Session;
        }

        protected void CheckNotDisposed() {
            if (_isDisposed)
                throw new InvalidOperationException("Connection has been closed");
        }

        private IConnection UsingTransaction(Action block, CommitOptions options) {
            using (var t = BeginTransaction()) {
                // If block throws, Commit is skipped and the transaction is only disposed by the
                // using statement; otherwise the connection is returned for chaining.
                block();
                t.Commit(options);
            }

            return this;
        }
        
    }
}
