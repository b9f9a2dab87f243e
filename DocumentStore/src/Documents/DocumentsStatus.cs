/*
 * Keeps per-document status records whose expiration time is one hour ahead. Add and Remove work
 * on a connection the caller supplies, while IncreaseExpirationDate only queues the id. A
 * background thread started in the constructor drains that queue and, in its own connection and
 * transaction, sets each found record's expiration to one hour from now. Dispose signals that
 * thread and aborts it if it does not finish in time.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using CaltaBex.Common;
using CaltaBex.Esent;
using Microsoft.Isam.Esent.Interop;

namespace CaltaBex.Documents
{
    internal sealed class DocumentsStatus : IDisposable
    {
        /// <summary>
        /// Milliseconds the worker sleeps when the queue is empty.
        /// </summary>
        internal const int IncreaseExpirationInterval = 100;

        private readonly DocumentEngine _documentEngine;
        private readonly ConcurrentQueue<string> _increaseExpirationQueue = new ConcurrentQueue<string>();
        private readonly Thread _increaseExpirationThread;
        private bool _stopThread;

        public DocumentsStatus(DocumentEngine documentEngine)
        {
            _documentEngine = documentEngine;
            _increaseExpirationThread = new Thread(IncreaseExpirationDateMethod);
            _increaseExpirationThread.Start();
        }

        public void Add(IConnection connection, string id)
        {
            // Throws for an empty id as well as for null.
            if (string.IsNullOrEmpty(id))
                throw new ArgumentNullException("id");

            // DateTime.Now is local time, so the expiration is one hour from now in the machine's
            // local clock.
            var info = new DocumentStatusRecord(id, DateTime.Now.AddHours(1));

            using (var cur = connection.OpenForUpdate<DocumentStatusRecord>(DocumentStatusRecord.TableName))
                cur.Insert(info);
        }

        public void Remove(IConnection connection, string id)
        {
            using (var all = connection.Open<DocumentStatusRecord>())
            using (var cur = all.FilterEquals(DocumentStatusRecord.IdIndexName, id))
            using (var updCur = connection.OpenForUpdate<DocumentStatusRecord>(DocumentStatusRecord.TableName))
            {
                // Only the first record matching the id is deleted; when nothing matches, nothing
                // happens.
                if (cur.MoveNext())
                    updCur.DeleteWhereCurrentOf(cur);
            }
        }

        public void IncreaseExpirationDate(string id)
        {
            if (string.IsNullOrEmpty(id))
                throw new ArgumentNullException("id");

            // Returns at once; the database write happens later on the worker thread.
            _increaseExpirationQueue.Enqueue(id);
        }

        private void IncreaseExpirationDateMethod()
        {
            while (!_stopThread)
            {
                string id;

                if (!_increaseExpirationQueue.TryDequeue(out id))
                {
                    Thread.Sleep(IncreaseExpirationInterval);
                    continue;
                }

                try
                {
                    using (var connection = _documentEngine.OpenConnection())
                    using (var tx = connection.BeginTransaction())
                    using (var all = connection.Open<DocumentStatusRecord>())
                    using (var cur = all.FilterEquals(DocumentStatusRecord.IdIndexName, id))
                    using (var updCur = connection.OpenForUpdate<DocumentStatusRecord>(DocumentStatusRecord.TableName))
                    {
                        // An id with no status record is dropped; continue leaves the using blocks
                        // without Commit, so nothing is written.
                        if (!cur.MoveNext())
                            continue;

                        updCur.UpdateWhereCurrentOf(cur,
                            (ref DocumentStatusRecord info) =>
                                info.ExpirationDate = DateTime.Now.AddHours(1));

                        tx.Commit();
                    }
                }
                catch (ThreadAbortException)
                {
                    // Dispose aborting the thread raises this exception, and break ends the loop.
                    break;
                }
                catch
                {
                    // Any other failure puts the id back at the end of the queue, to be retried on
                    // a later pass.
                    _increaseExpirationQueue.Enqueue(id);
                }
            }
        }

        public void Dispose()
        {
            _stopThread = true;
            // Waits up to 200 ms for the loop to see the flag, which can take one 100 ms sleep
            // plus any update in progress, then aborts the thread.
            if (!_increaseExpirationThread.Join(200))
                _increaseExpirationThread.Abort();
        }
    }
}
