/*
 * Background cleaner that removes documents whose status record has expired. At construction and
 * on dispose it uses DateTime.MaxValue as the cutoff, so any record with an expiration date
 * qualifies; each timer tick uses the tick's signal time. The lock on the timer serializes ticks
 * with disposal.
 */
using System;
using System.Collections.Generic;
using System.Timers;

using CaltaBex.Common;
using CaltaBex.Documents;
using CaltaBex.Esent;

namespace CaltaBex {
	sealed class TemporaryStorageExpirationDaemon : IDisposable {
		readonly DocumentEngine _store;
		readonly Timer _timer;
		bool _disposed;

		public TemporaryStorageExpirationDaemon(DocumentEngine store, int interval) {
			if (store == null)
				throw new ArgumentNullException("store");
			_store = store;
			Clean(DateTime.MaxValue);
			_timer = new Timer(interval);
			_timer.Elapsed += OnTimeElapsed;
			_timer.Start();
		}

		public void Dispose() {
			// Waits for a running cleanup, and no tick cleans after this one.
			lock (_timer) {
				_disposed = true;
				_timer.Close();
				Clean(DateTime.MaxValue);
			}
		}

		void OnTimeElapsed(object sender, ElapsedEventArgs e) {
			// The timer is disabled during a cleanup so a slow pass cannot overlap the next tick,
			// and re-enabled in finally.
			_timer.Enabled = false;
			lock (_timer) {
				if (_disposed)
					return;
				try {
					Clean(e.SignalTime);
				} finally {
					_timer.Enabled = true;
				}
			}
		}

		void Clean(DateTime value) {
			// Ids are collected first, so the status cursor and its connection are closed before
			// the session edits collections.
			var removalList = new List<DocumentId>();
			using (var connection = _store.OpenConnection()) {
				using (var cursor = connection.Open<DocumentStatusRecord>()) {
					while (cursor.MoveNext()) {
						if (cursor.Current.ExpirationDate <= value)
							removalList.Add(cursor.Current.DocumentId);
					}
				}
			}
			if (removalList.Count == 0)
				return;
			using (var session = _store.OpenSession(Users.LocalAdmin)) {
				foreach (var documentId in removalList) {
					var dId = documentId;
					// Each expired id is removed from every non-system collection, and a failing
					// removal in one collection is ignored.
					foreach (var tableName in _store.GetCollections()) {
						if (IsSystemTable(tableName))
							continue;
						try {
							session.GetCollection(tableName).Remove(dId);
						} catch {
						}
					}
				}
				session.ApplyChanges();
			}
		}

		bool IsSystemTable(string tableName) {
			var type = _store.GetDocumentType(tableName);
			return type == typeof (Role)
				|| type == typeof (SystemData);
		}
	}
}
