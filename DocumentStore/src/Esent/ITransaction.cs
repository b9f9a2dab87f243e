/*
 * A disposable transaction that commits, with Durable or Fast options, or rolls back.
 */
using System;
using System.Data.Common;
using Microsoft.Isam.Esent.Interop;
namespace CaltaBex.Esent {
    interface ITransaction : IDisposable {
        void Commit();
        void Commit(CommitOptions options);
        void Rollback();
    }

    enum CommitOptions { Durable, Fast }
}
