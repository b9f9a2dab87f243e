/*
 * Deletes expired documents. Each pass reads every status record, collects the ids whose
 * expiration date is not later than a given time, and removes those ids from each non-system
 * collection in one session. The constructor and Dispose both pass DateTime.MaxValue, so those
 * passes remove every document that has a status record. The timer handler and Dispose share a
 * lock on the timer, so their passes never overlap.
 */
using CaltaBex.Common;
using CaltaBex.Documents;
using CaltaBex.Esent;
using System;
using System.Collections.Generic;
using System.Timers;

namespace CaltaBex
{
	internal sealed class TemporaryStorageExpirationDaemon : IDisposable
	{
		private readonly DocumentEngine _store;

		private readonly Timer _timer;

		private bool _disposed;

		public TemporaryStorageExpirationDaemon(DocumentEngine store, int interval)
		{
			if (store == null)
			{
				throw new ArgumentNullException("store");
			}

			_store = store;
			Clean(DateTime.MaxValue);

			_timer = new Timer(interval);
			_timer.Elapsed += OnTimeElapsed;
			_timer.Start();
		}

		public void Dispose()
		{
			// The lock waits for a running cleanup; no tick cleans after this one.
			lock (_timer)
			{
				_disposed = true;
				_timer.Close();
				Clean(DateTime.MaxValue);
			}
		}

		private void OnTimeElapsed(object sender, ElapsedEventArgs e)
		{
			// Stopping the timer during a pass keeps ticks from piling up; the finally block
			// restarts it even if the pass throws.
			_timer.Enabled = false;

			lock (_timer)
			{
				if (_disposed)
				{
					return;
				}

				try
				{
					Clean(e.SignalTime);
				}
				finally
				{
					_timer.Enabled = true;
				}
			}
		}

		private void Clean(DateTime value)
		{
			var docs = new List<DocumentId>();
			using (var con = _store.OpenConnection())
			using (var cur = con.Open<DocumentStatusRecord>())
			{
				while (cur.MoveNext())
				{
					if (!(cur.Current.ExpirationDate > value))
					{
					   docs.Add(cur.Current.DocumentId);
					}
				}
			}

			if (docs.Count == 0)
			{
				return;
			}

			using (var session = _store.OpenSession(Users.LocalAdmin))
			{
				foreach (var doc in docs)
				{
					foreach (var col in _store.GetCollections())
					{
					   if (!IsSystemTable(col))
					   {
						   // A document id need not exist in every collection, so a failed removal
						   // is skipped.
						   try
						   {
							  session.GetCollection(col).Remove(doc);
						   }
						   catch
						   {
							  // key not found
						   }
					   }
					}
				}
				session.ApplyChanges();
			}
		}

		private bool IsSystemTable(string tableName)
		{
			var tableType = _store.GetDocumentType(tableName);
			return tableType == typeof(Role) || tableType == typeof(SystemData);
		}
	}
}
