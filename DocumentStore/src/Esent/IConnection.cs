/*
 * Defines a disposable connection: start a transaction, run a block inside one (returning the
 * connection for chaining), open a table schema, open typed read cursors (optionally projected)
 * and update cursors. DatabaseCreationMode offers either no special handling or overwriting an
 * existing database.
 */
using System;
using System.Data.Common;
using System.Linq.Expressions;
using Microsoft.Isam.Esent.Interop;
using CaltaBex.Documents;

namespace CaltaBex.Esent {
    interface IConnection : IDisposable {
        ITransaction BeginTransaction(); 
        IConnection UsingTransaction(Action block);
        IConnection UsingLazyTransaction(Action block);

        ITableSchema OpenSchema(string tablename);
        ICursor<T, T> Open<T>(string tableName);
        ICursor<TMap, T> Open<TMap, T>(string tableName, Expression<Func<TMap, T>> projection);
        ICursor<TMap, T> Open<TMap, T>(Expression<Func<TMap, T>> projection); //project all class columns automatically
        ICursor<T, T> Open<T>();
        IUpdateCursor<T> OpenForUpdate<T>(string tableName, params string[] columns);
        IUpdateCursor<T> OpenForUpdate<T>();
    }
    
    enum DatabaseCreationMode {
      None,
      OverwriteExisting
    }

}
