/*
 * Stores typed documents as versioned rows in one table, one row per revision, found through an
 * index on id and version that Get treats as yielding the newest revision first. Reads combine a
 * table-wide permission with per-record ACL checks and wrap rows into envelopes carrying the
 * caller's effective rights. Scan and Find yield each document once, at its version 1 row,
 * carrying the latest revision's content. Writes fire Before triggers ahead of the row change and
 * After triggers after it, and keep attachments and the engine's temporary-document list in step
 * with the rows. ACL and status changes rewrite every revision of a document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using CaltaBex.Common;
using CaltaBex.Esent;
using CaltaBex.Impl;
using Newtonsoft.Json.Linq;

namespace CaltaBex.Documents
{
	sealed class DocumentCollection<T> : IDocumentCollection<T>
	{
		readonly CaltaBex.Esent.IConnection _connection;
		readonly DocumentSession _session;
		readonly string _tableName;
		/// <summary>
		/// Writes pending attachment content and removes attachments on the same connection the
		/// rows use.
		/// </summary>
		readonly Attachments _attachments;

		public DocumentCollection(DocumentSession session, string tableName)
		{
			if (String.IsNullOrEmpty(tableName))
				throw new ArgumentException("Table name required", "tableName");

			_session = session;
			_connection = _session.Connection;
			_tableName = tableName;
			_attachments = new Attachments(_connection);
		}

		/// <summary>
		/// Resolved through the session on each access rather than cached.
		/// </summary>
		DocumentEngineTriggers Triggers
		{
			get { return _session.Engine.Triggers; }
		}

		public string Name
		{
			get { return _tableName; }
		}

		/// <summary>
		/// Walks the index on each call, so the cost grows with the number of rows in the table.
		/// </summary>
		public int Count
		{
			get
			{
				var result = 0;
				using (var c = _connection.Open<DocumentRecord>(_tableName))
				{
					// Only version 1 records are counted, giving one per document; records the
					// user may not read are skipped.
					using (var k = c.FilterBetween(DocumentRecord.IdIndexName, "", 1, "z", 1))
					{
						while (k.MoveNext())
						{
							if (!_session.PermissionsResolver.Can(Operations.Read, k.Current))
								continue;
							// The key range spans whole ids between its bounds, so rows of other
							// versions still pass through; this check keeps one row per document.
							if (k.Current.Version == 1 && !k.Current.IsTemporary())
								result++;
						}
					}
				}
				return result;
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1043:UseIntegralOrStringArgumentForIndexers")]
		[SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "object")]
		public T this[DocumentId id]
		{
			get
			{
				// A missing document, or no row matching the version, gives default(T), e.g. null
				// for reference types.
				var envelope = Get(id);
				return envelope == null ? default(T) : envelope.Value;
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		public IDocumentEnvelope<T> Get(DocumentId id, int? version = null)
		{
			var revisions = GetDocumentRecords(id);
			CaltaBex.Esent.ConnectionExtension.Record<DocumentRecord> latest = null;
			CaltaBex.Esent.ConnectionExtension.Record<DocumentRecord> first = null;
			foreach (var record in revisions)
			{
				if (!version.HasValue || record.Value.Version == version)
				{
					if (latest == null)
						latest = record;
				}
				first = record;
			}
			if (latest == null)
				return null;
			// Reading a temporary document pushes its expiration forward, so a document that is
			// read keeps living.
			if (latest.Value.IsTemporary())
				_session.Engine.DocumentsStatus.IncreaseExpirationDate(latest.Value.Id);
			return CreateEnvelope<T>(latest.Value, latest.Bookmark, first.Value);
		}

		/// <summary>
		/// Only the first attachment is treated as the content; a document without attachments
		/// reads as an empty stream.
		/// </summary>
		public Stream OpenContentRead(IDocumentEnvelope<T> doc)
		{
			if (doc.Attachments != null && doc.Attachments.Length > 0)
			{
				var attachmentId = doc.Attachments[0];
				return _session.OpenAttachmentRead(attachmentId);
			}
			else
			{
				return Stream.Null;
			}
		}

		/// <summary>
		/// The query is lazy, so AccessDeniedException is raised only while enumerating, when
		/// neither a table-wide read right nor the row's own ACL grants reading.
		/// </summary>
		IEnumerable<CaltaBex.Esent.ConnectionExtension.Record<DocumentRecord>> GetDocumentRecords(DocumentId id)
		{
			return ((Connection)_connection).Query<DocumentRecord>(_tableName)
							.Between(DocumentRecord.IdIndexName, new object[] { id, int.MaxValue }, new object[] { id, int.MinValue })
							.ToEnumerableEnvelopes()
							.Select(x =>
							{
								if (!_session.PermissionsResolver.Can(Operations.Read, _tableName, true)
									&& !_session.PermissionsResolver.Can(Operations.Read, x.Value))
									throw new AccessDeniedException(id);
								return x;
							});
		}

		[SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		public IEnumerable<IDocumentEnvelope<T>> GetRevisions(DocumentId id)
		{
			// Yields one envelope per revision, in index order, without the first-revision record.
			return GetDocumentRecords(id).Select(x => CreateEnvelope<T>(x.Value, x.Bookmark));
		}

		[SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
		public IEnumerable<IDocumentEnvelope<T>> Scan()
		{
			return ScanImpl(null);
		}

		bool Can(Operations operations)
		{
			return _session.PermissionsResolver.Can(operations, _tableName, true);
		}

		/// <summary>
		/// Rows come grouped by id, latest first. The first row of each id is kept as prev, and
		/// only when the version 1 row arrives is an envelope built from prev, so each document
		/// appears once with its latest content. Without a table-wide read right the query is
		/// narrowed through the ACL index to entries the user holds.
		/// </summary>
		IEnumerable<IDocumentEnvelope<T>> ScanImpl(Predicate<DocumentRecord> filter)
		{
			var query = ((Connection)_connection).Query<DocumentRecord>(_tableName).Between(DocumentRecord.IdIndexName, new object[] { "", int.MaxValue }, new object[] { "z", int.MinValue });
			if (!Can(Operations.Read))
				query.In(DocumentRecord.AclIndexName, _session.UserContext.GetAclFor(Operations.Read).Cast<object>().ToArray());
			DocumentRecord prev = null;
			Bookmark prevBookmark = new Bookmark();
			string prevId = "";
			foreach (var rec in query.ToEnumerableEnvelopes())
			{
				// Temporary rows are skipped before the id change is noted, so they never become
				// prev.
				if (rec.Value.IsTemporary())
					continue;
				if (prevId != rec.Value.Id)
				{
					prev = rec.Value;
					prevBookmark = rec.Bookmark;
					prevId = rec.Value.Id;
				}
				if (rec.Value.Version != 1)
					continue;
				if (filter != null)
				{
					// The filter sees the latest revision, not the version 1 row that triggered
					// the yield.
					if (!filter(prev))
						continue;
				}
				var envelope = CreateEnvelope<T>(prev, prevBookmark, rec.Value);
				yield return envelope;
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		public DocumentId Add(T document, Action<Stream> writeContent, string comment, DocumentStatus status = DocumentStatus.None)
		{
			// Only the table-wide create right is checked; there is no record yet to carry an ACL.
			if (!Can(Operations.Create))
				throw new AccessDeniedException();

			var id = _session.GenerateId(Name);
			using (var t = _connection.OpenForUpdate<DocumentRecord>(_tableName))
			using (var p = _attachments.AddPending(writeContent))
			{
				// New documents always start at version 1 with the caller's default ACL and the
				// new attachment, if any.
				var doc = CreateDocumentRecord(document, id, 1, comment, p.AttachmentId.ToAttachmentList(), (int)status);
				var trigger = CreateTriggerArgs(null, doc);
				Triggers.FireTriggers(_tableName, TriggerKind.BeforeInsert, trigger);
				if (doc.IsTemporary())
					_session.Engine.DocumentsStatus.Add(_connection, id);
				t.Insert(doc);
				// The pending attachment is committed only after the row insert has returned.
				p.Commit();				
				Triggers.FireTriggers(_tableName, TriggerKind.AfterInsert, trigger);
			}
			return id;
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1")]
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "2")]
		public void Update(DocumentId id, T document, Action<Stream> writeContent, string comment, bool newVersion)
		{
			// An in-place update names the columns it rewrites; a new version inserts a whole row,
			// so no column list is given.
			var columns = newVersion ? new string[] { } : new[] { "bson", "meta", "modified", "modifiedby", "comment", "attachments" };
			using (var c = _connection.Open<DocumentRecord>(_tableName))
			using (var k = FilterById(c, id))
			using (var t = _connection.OpenForUpdate<DocumentRecord>(_tableName, columns))
			{
				if (k.MoveNext())
				{
					// The first row in the id range is the latest revision; older revisions are
					// never touched here.
					var current = k.Current;
					if (!Can(Operations.Update) && !_session.PermissionsResolver.Can(Operations.Update, current))
						throw new AccessDeniedException(id);
					TriggerArgs trigger;
					using (var p = _attachments.AddPending(writeContent))
					{
						DocumentRecord doc;
						if (newVersion)
						{
							doc = CreateDocumentRecord(document, id, current.Version + 1, comment, current.Attachments.ReplaceAttachment(p.AttachmentId), current.Status, current.CreatedBy);
							// Copies the previous ACL so a new revision keeps the document's
							// permissions instead of the author's default ACL.
							doc.Acl = ((int[])current.Acl.Clone());
							trigger = CreateTriggerArgs(current, doc);
							Triggers.FireTriggers(_tableName, TriggerKind.BeforeUpdate, trigger);
							// The previous revision stays in place, so its attachments are kept
							// too.
							t.Insert(doc);
						}
						else
						{
							doc = CreateDocumentRecord(document, id, current.Version, comment, current.Attachments.ReplaceAttachment(p.AttachmentId), current.Status, current.CreatedBy);
							trigger = CreateTriggerArgs(current, doc);
							Triggers.FireTriggers(_tableName, TriggerKind.BeforeUpdate, trigger);
							// Overwrites the latest revision, keeping its version number.
							t.UpdateWhereCurrentOf(k, doc);
							// Only when new content was written are the old attachments dropped,
							// since the replaced row no longer refers to them.
							if (p.AttachmentId != null)
								_attachments.Remove(current.Attachments);
						}
						p.Commit();
					}
					// Fires after the pending attachment scope has ended; a missing id throws
					// instead of firing any trigger.
					Triggers.FireTriggers(_tableName, TriggerKind.AfterUpdate, trigger);
				}
				else
					throw new DocumentNotFoundException(_tableName, id);
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		public void Remove(DocumentId id)
		{
			var count = 0;
			TriggerArgs trigger = null;
			using (var c = _connection.Open<DocumentRecord>(_tableName))
			using (var t = _connection.OpenForUpdate<DocumentRecord>(_tableName))
			using (var k = FilterById(c, id))
			{
				// Deletes every revision of the id; the delete right is checked per row, so a
				// denial part way through throws after some rows were already deleted.
				while (k.MoveNext())
				{
					if (!Can(Operations.Delete) && !_session.PermissionsResolver.Can(Operations.Delete, k.Current))
						throw new AccessDeniedException(id);
					if (trigger == null)
					{
						// BeforeDelete fires once, with the latest revision as the old record.
						trigger = CreateTriggerArgs(k.Current, null);
						Triggers.FireTriggers(_tableName, TriggerKind.BeforeDelete, trigger);
					}
					var attachments = k.Current.Attachments;
					var temporary = k.Current.IsTemporary();
					t.DeleteWhereCurrentOf(k);
					_attachments.Remove(attachments);
					if (temporary)
						_session.Engine.DocumentsStatus.Remove(_connection, id);
					count++;
				}
			}
			// AfterDelete fires only after all cursors are closed, and a missing document throws
			// before any trigger fires.
			if (count == 0)
				throw new DocumentNotFoundException(_tableName, id);
			Triggers.FireTriggers(_tableName, TriggerKind.AfterDelete, trigger);
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1")]
		public IDocumentEnvelope<T>[] Find(JObject selector = null)
		{
			if (selector == null)
				return Scan().ToArray();
			// A selector that yields no filter lists every document, unlike Remove(JObject), which
			// then removes nothing.
			var filter = QueryImpl.BuildFilter(_session, _tableName, selector);
			var result = filter == null ? ScanImpl(null) : ScanImpl(record => filter(ToJsonDoc(record)));
			return result.ToArray();
		}

		/// <summary>
		/// Metadata is written over the stored fields, so a stored "_id" or "_version" is replaced
		/// by the row's own values before filtering.
		/// </summary>
		static JObject ToJsonDoc(DocumentRecord d)
		{
			var rval = Bson.Load(d.Bson);
			rval["_id"] = JToken.FromObject(d.Id);
			rval["_version"] = JToken.FromObject(d.Version);
			rval["_createdBy"] = JToken.FromObject(d.CreatedBy);
			rval["_modifiedBy"] = JToken.FromObject(d.ModifiedBy);
			return rval;
		}

		static string ParseIdQuery(JObject selector)
		{
			// Only a selector with exactly one property, a non-empty "_id", takes the direct path;
			// {"_id":"a","x":1} goes through the filter.
			if (selector == null || selector.Properties().Count() != 1)
				return null;
			var id = selector.GetString("_id");
			if (!String.IsNullOrEmpty(id))
				return id;
			return null;
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		public int Remove(JObject selector)
		{
			if (selector == null)
				throw new ArgumentNullException("selector");

			var id = ParseIdQuery(selector);
			if (id != null)
			{
				// Throws DocumentNotFoundException when the id is absent, rather than returning 0.
				Remove(id);
				return 1;
			}

			var filter = QueryImpl.BuildFilter(_session, _tableName, selector);
			var removedCount = 0;
			if (filter == null)
				return removedCount;

			// Rows arrive per id, latest first. The latest revision is tested once; a match sets
			// lastRemovedId so older revisions of that id are deleted untested, a miss sets
			// lastNotRemovedId so they are skipped. removedCount counts documents, not rows.
			var lastRemovedId = "";
			var lastNotRemovedId = "";
			var needPermission = !Can(Operations.Delete);
			var postTriggers = new List<TriggerArgs>();
			using (var all = _connection.Open<DocumentRecord>(_tableName))
			using (var range = all.FilterBetween(DocumentRecord.IdIndexName, "", int.MaxValue, "z", int.MinValue))
			using (var writer = _connection.OpenForUpdate<DocumentRecord>(_tableName))
			{
				while (range.MoveNext())
				{
					// A row the user may not delete is skipped before the id tracking, so the next
					// revision of that id is the one tested.
					if (needPermission && !_session.PermissionsResolver.Can(Operations.Delete, range.Current))
						continue;
					var document = range.Current;
					if (lastRemovedId == document.Id)
					{
						writer.DeleteWhereCurrentOf(range);
						_attachments.Remove(document.Attachments);
						if (document.IsTemporary())
							_session.Engine.DocumentsStatus.Remove(_connection, document.Id);
					}
					else if (lastNotRemovedId != document.Id)
					{
						lastRemovedId = "";
						lastNotRemovedId = "";
						if (filter(ToJsonDoc(document)))
						{
							var trigger = CreateTriggerArgs(range.Current, null);
							Triggers.FireTriggers(_tableName, TriggerKind.BeforeDelete, trigger);
							postTriggers.Add(trigger);
							writer.DeleteWhereCurrentOf(range);
							_attachments.Remove(document.Attachments);
							if (document.IsTemporary())
								_session.Engine.DocumentsStatus.Remove(_connection, document.Id);
							lastRemovedId = document.Id;
							removedCount++;
						}
						else
						{
							lastNotRemovedId = document.Id;
						}
					}
				}
			}

			// AfterDelete triggers are held back until the cursors close and then fire in removal
			// order.
			postTriggers.ForEach(triggerArgs => Triggers.FireTriggers(_tableName, TriggerKind.AfterDelete, triggerArgs));

			return removedCount;
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		public IEnumerable<AccessControlEntry> RetrieveAcl(DocumentId id)
		{
			using (var c = _connection.Open<DocumentRecord>(_tableName))
			using (var k = FilterById(c, id))
			{
				if (!k.MoveNext())
					throw new DocumentNotFoundException(_tableName, id);
				var cr = k.Current;
				if (!Can(Operations.Read) && !_session.PermissionsResolver.Can(Operations.Read, cr))
					throw new AccessDeniedException(id);
				// Each packed entry is resolved to its role by id; entries whose role no longer
				// exists are dropped before merging.
				var ace = cr.Acl.Select(item => new { item, acl = (AclEntryPacked)item })
					.Select(a => new { a, role = ((Connection)_connection).Query<RoleRecord>().Equals(RoleRecord.IdIndexName, a.acl.Role).ToEnumerable().SingleOrDefault() })
					.Where(a => a.role != null)
					.Select(a => new AccessControlEntry(a.role.Name, a.a.acl.Operations));
				return AccessControlEntry.Merge(ace);
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		public void ReplaceAcl(DocumentId id, IEnumerable<AccessControlEntry> newAcl)
		{
			var columns = new[] { "acl" };
			using (var c = _connection.Open<DocumentRecord>(_tableName))
			using (var k = FilterById(c, id))
			using (var t = _connection.OpenForUpdate<DocumentRecord>(_tableName, columns))
			{
				if (k.MoveNext())
				{
					var current = k.Current;
					// Requires AdminEdit on the latest revision itself; a table-wide right is not
					// consulted.
					if (!_session.PermissionsResolver.Can(Operations.AdminEdit, current))
						throw new AccessDeniedException();

					// Personal roles can't be modified because auto-generated personal role is used in UserContext.GetDefaultAcl.
					var personalAcl = Acl.Merge(current.Acl)
						.Select(a => new { e = (AclEntryPacked)a })
						.Select(a => new { e = a.e, role = _connection.FindRoleById(a.e.Role) })
						.Where(a => a.role != null && a.role.Type == RoleType.Personal)
						.Select(a => a.e)
						.ToArray();
					var personalRoles = new HashSet<int>(personalAcl.Select(e => e.Role));

					// Entries naming unknown roles or personal roles are discarded. E.g. if
					// personal role 7 holds Read and newAcl grants it Delete, the Delete is
					// ignored and role 7 keeps Read.
					var recordAce = AccessControlEntry.Merge(newAcl)
						.Select(e => new { e, role = _connection.FindRoleByName(e.Role) })
						.Where(a => a.role != null && !personalRoles.Contains(a.role.Id))
						.Select(a => (AclEntryPacked)AclEntryPacked.Make(a.role.Id, a.e.Operations))
						.ToArray();
					// Persist personal acl
					recordAce = recordAce.Concat(personalAcl).ToArray();

					// The same record-form ACL is written to every revision below.
					var recordAcl = Acl.Split(recordAce.Select(e => (int)e).ToArray());
					// A copy of the row taken before the change gives the trigger the old ACL.
					var oldRecord = current.Clone();
					current.Acl = recordAcl;
					var trigger = CreateAclTriggerArgs(oldRecord, current);
					Triggers.FireTriggers(_tableName, TriggerKind.BeforeAclUpdate, trigger);
					t.UpdateWhereCurrentOf(k, current);
					// We have to update all revisions
					while (k.MoveNext())
					{
						current = k.Current;
						current.Acl = recordAcl;
						t.UpdateWhereCurrentOf(k, current);
					}
					Triggers.FireTriggers(_tableName, TriggerKind.AfterAclUpdate, trigger);
				}
				else
					throw new DocumentNotFoundException(_tableName, id);
			}
		}

		public void ChangeStatus(DocumentId id, DocumentStatus status)
		{
			var count = 0;
			using (var c = _connection.Open<DocumentRecord>(_tableName))
			using (var k = FilterById(c, id))
			using (var t = _connection.OpenForUpdate<DocumentRecord>(_tableName, "status"))
			{
				// The status is rewritten on every revision, each checked for the update right.
				while (k.MoveNext())
				{
					var current = k.Current;
					if (!Can(Operations.Update) && !_session.PermissionsResolver.Can(Operations.Update, current))
						throw new AccessDeniedException(id);

					// Keeps every field of the revision except status and meta, which is set to an
					// empty object.
					var doc = new DocumentRecord(id, current.Version, current.Bson, Bson.ToBson(new JObject()), current.Acl, current.Created, current.Modified, current.CreatedBy, current.ModifiedBy, current.Comment, current.Attachments, (int)status);
					t.UpdateWhereCurrentOf(k, doc);
					count++;
				}
			}
			if (count == 0)
				throw new DocumentNotFoundException(_tableName, id);
			// Status is a flag set; any value containing Temporary registers the id for expiry,
			// any other unregisters it.
			if ((status & DocumentStatus.Temporary) == DocumentStatus.Temporary)
				_session.Engine.DocumentsStatus.Add(_connection, id);
			else
				_session.Engine.DocumentsStatus.Remove(_connection, id);
		}

		/// <summary>
		/// Covers every version of one id, from int.MaxValue down to int.MinValue.
		/// </summary>
		static ICursor<Txm, Tx> FilterById<Txm, Tx>(ICursor<Txm, Tx> cursor, string id)
		{
			return cursor.FilterBetween(DocumentRecord.IdIndexName, id, int.MaxValue, id, int.MinValue);
		}

		/// <summary>
		/// Either record may be null: Add passes no old record and the deletes pass no new one.
		/// Envelopes carry an empty bookmark since triggers get no cursor position.
		/// </summary>
		TriggerArgs CreateTriggerArgs(DocumentRecord oldRecord, DocumentRecord newRecord)
		{
			return new TriggerArgs(_session,
				oldRecord.IfNotNull(record => CreateEnvelope<JObject>(record, Bookmark.Empty)),
				newRecord.IfNotNull(record => CreateEnvelope<JObject>(record, Bookmark.Empty)),
				oldRecord.IfNotNull(a => (DocumentStatus)a.Status),
				newRecord.IfNotNull(a => (DocumentStatus)a.Status));
		}

		/// <summary>
		/// Reads Acl from both records, so both must be non-null; ReplaceAcl always passes both.
		/// </summary>
		AclTriggerArgs CreateAclTriggerArgs(DocumentRecord oldRecord, DocumentRecord newRecord)
		{
			return new AclTriggerArgs(_session,
				oldRecord.IfNotNull(record => CreateEnvelope<JObject>(record, Bookmark.Empty)),
				newRecord.IfNotNull(record => CreateEnvelope<JObject>(record, Bookmark.Empty)),
				oldRecord.IfNotNull(a => (DocumentStatus)a.Status),
				newRecord.IfNotNull(a => (DocumentStatus)a.Status),
				CreateAcl(oldRecord.Acl),
				CreateAcl(newRecord.Acl));
		}

		/// <summary>
		/// Entries whose role id no longer resolves are dropped rather than reported.
		/// </summary>
		AccessControlEntry[] CreateAcl(int[] aclInts)
		{
			return Acl.Merge(aclInts).Select(a => new { a, i = (AclEntryPacked)a })
				.Select(a => new { a, role = _connection.FindRoleById(a.i.Role) })
				.Where(a => a.role != null)
				.Select(a => new AccessControlEntry(a.role.Name, a.a.i.Operations))
				.ToArray();
		}

		IDocumentEnvelope<TValue> CreateEnvelope<TValue>(DocumentRecord record, Bookmark bookmark, DocumentRecord firstRecord = null)
		{
			var userRoles = new HashSet<int>(_session.UserContext.RoleIds);
			// Admins get all five operations. Others get the union of operations on ACL entries
			// for roles they hold; e.g. entries (3, Read) and (5, Update) with user roles {3, 9}
			// give Read only, and no matching role gives None.
			var rlsAcl = _session.UserContext.IsAdmin ? Operations.Create | Operations.Read | Operations.Update | Operations.Delete | Operations.AdminEdit :
				record.Acl.Select(item => new { item, i = (AclEntryPacked)item })
				.Where(a => userRoles.Contains(a.i.Role))
				.Select(a => a.i.Operations)
				.Aggregate(Operations.None, (acc, val) => acc | val);
			return DocumentEnvelope.Create<TValue>(record, Bson.FromBson<TValue>(record.Bson), bookmark, rlsAcl, firstRecord);
		}

		DocumentRecord CreateDocumentRecord(T document, string id, int version, string comment, int[] attachments, long status = 0, string createdBy = null)
		{
			var bson = Bson.ToBson(document);
			// Every new record starts with the caller's default ACL; Update overrides it for new
			// versions.
			var acl = _session.UserContext.GetDefaultAcl().ToList();
			var now = DateTime.UtcNow;
			var user = _session.Author.Name;
			// A blank createdBy means a new document, so the current author becomes creator;
			// revisions pass the original creator through.
			if (String.IsNullOrWhiteSpace(createdBy))
				createdBy = _session.Author.Name;
			// Created and modified share one timestamp, meta starts as an empty object and a null
			// attachment list becomes empty.
			return new DocumentRecord(id, version, bson, Bson.ToBson(new JObject()), acl.ToArray(), now, now, createdBy, user, comment, attachments ?? new int[0], status);
		}
	}
}
