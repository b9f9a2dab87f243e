/*
 * Keeps an expiration date for each tracked document id in the documentstatus table. Add and
 * Remove write through the caller's connection, while IncreaseExpirationDate only queues the id. A
 * thread started in the constructor drains that queue on its own connection and transaction,
 * moving each id's expiration to one hour after the moment it is processed. Dispose stops that
 * thread.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using CaltaBex.Esent;

namespace CaltaBex.Documents
{
    internal sealed class DocumentsStatus : IDisposable
    {
        /// <summary>
        /// Filled by IncreaseExpirationDate from any thread and drained only by the worker thread.
        /// </summary>
        private readonly ConcurrentQueue<string> _increaseExpirationQueue = new ConcurrentQueue<string>();
        /// <summary>
        /// Milliseconds the worker sleeps when the queue is empty.
        /// </summary>
        internal const int IncreaseExpirationInterval = 100;
        private readonly DocumentEngine _documentEngine;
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
            if (string.IsNullOrEmpty(id))
                throw new ArgumentNullException(nameof(id));

            // Expiration is one hour from now in local time; for example, a call at 10:15 stores
            // 11:15.
            var record = new DocumentStatusRecord(id, DateTime.Now.AddHours(1));

            using (var u = connection.OpenForUpdate<DocumentStatusRecord>(DocumentStatusRecord.TableName))
                u.Insert(record);
        }

        public void Remove(IConnection connection, string id)
        {
            using (var c = connection.Open<DocumentStatusRecord>())
            using (var curr = c.FilterEquals(DocumentStatusRecord.IdIndexName, id))
            {
                // Deletes the row matched by the id index; an id with no row leaves the table
                // unchanged.
                using (var u = connection.OpenForUpdate<DocumentStatusRecord>(DocumentStatusRecord.TableName))
                    if (curr.MoveNext())
                        u.DeleteWhereCurrentOf(curr);
            }
        }

        public void IncreaseExpirationDate(string id)
        {
            if (string.IsNullOrEmpty(id))
                throw new ArgumentNullException(nameof(id));

            // Only queued here: the update happens later on the worker thread, so the caller
            // neither waits for it nor sees its errors.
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
                    // Each update uses its own connection and transaction, separate from any
                    // caller's.
                    using (var connection = _documentEngine.OpenConnection())
                    using (var tran = connection.BeginTransaction())
                    {
                        using (var c = connection.Open<DocumentStatusRecord>())
                        using (var curr = c.FilterEquals(DocumentStatusRecord.IdIndexName, id))
                        {
                            using (var u = connection.OpenForUpdate<DocumentStatusRecord>(DocumentStatusRecord.TableName))
                            {
                                // When no row exists for the id, for example after Remove, the id
                                // is skipped without a commit.
                                if (!curr.MoveNext())
                                    continue;
                                u.UpdateWhereCurrentOf(curr, (ref DocumentStatusRecord x) => x.ExpirationDate = DateTime.Now.AddHours(1));
                                tran.Commit();
                            }
                        }
                    }

                }
                catch (ThreadAbortException)
                {
                    // An abort raised by Dispose ends the loop.
                    break;
                }
                catch
                {
                    // re-attempt update operation
                    _increaseExpirationQueue.Enqueue(id);
                }
            }
        }

        public void Dispose()
        {
            // Signals the loop, waits up to 200 ms for the current pass to finish, then aborts the
            // thread if it is still running.
            _stopThread = true;

            if (!_increaseExpirationThread.Join(200))
                _increaseExpirationThread.Abort();
        }
    }
}
