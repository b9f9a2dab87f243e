/*
 * Two interfaces expose a cursor's internals: its Connection, table handle and name. The generic
 * one adds a mapper, a record getter and a projection factory built from session and table ids.
 */
using System;
using System.Data.Common;
using System.Linq.Expressions;
using Microsoft.Isam.Esent.Interop;

namespace CaltaBex.Esent {
    interface ICursorImplSimple  {
      Connection Connection { get; }
      JET_TABLEID IdTable { get; }
      string TableName { get; }
    }

    interface ICursorImpl<TMap, T> : ICursorImplSimple {
      TableMapper<TMap> Mapper { get; }
      Func<T> GetRecord { get; } //used for fast update
      Func<JET_SESID, JET_TABLEID, Func<T>> MakeProjection { get; }
    }

}
