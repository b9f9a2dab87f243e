/*
 * Stores typed documents as versioned rows of one table, each row holding a BSON body, an ACL,
 * status bits and attachment ids, found through the "ixid" index on id and version. Reads query an
 * id with a version range that runs from Int32.MaxValue down to Int32.MinValue, and the code
 * treats the first row of an id as its newest version and the last as its earliest. Get, Scan and
 * Find pair the two to build an envelope that also carries the caller's permitted operations.
 * Inserts, updates, deletes and ACL replacements check table-level rights first and fall back to
 * per-record ACLs, fire Before triggers ahead of the table change and After triggers once it is
 * done, and keep the engine's DocumentsStatus registry in step with temporary or expiring
 * documents.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CaltaBex.Common;
using CaltaBex.Esent;
using CaltaBex.Impl;

namespace CaltaBex.Documents
{
    /// <summary>
    /// Generic over T, the type each BSON body is deserialized into; trigger envelopes are built as
    /// JObject instead, so triggers see untyped JSON.
    /// </summary>
    sealed class DocumentCollection<T> : IDocumentCollection<T>
    {
        /// <summary>
        /// Taken from the session in the constructor; every cursor and the attachment store share
        /// this one connection.
        /// </summary>
        private readonly IConnection _connection;
        private readonly DocumentSession _session;
        private readonly String _tableName;
        private readonly Attachments _attachments;

        /// <summary>
        /// Rejects a null or empty table name with ArgumentException; session is not checked here,
        /// so a null session fails at the Connection read just below.
        /// </summary>
        public DocumentCollection(DocumentSession session, String tableName)
        {
            if (String.IsNullOrEmpty(tableName))
            {
                throw new ArgumentException("Table name required", "tableName");
            }
            _session = session;
            _connection = _session.Connection;
            _tableName = tableName;
            _attachments = new Attachments(_connection);
        }

        /// <summary>
        /// Read through the session's engine on each access rather than cached.
        /// </summary>
        private DocumentEngineTriggers Triggers
        {
            get { return _session.Engine.Triggers; }
        }

        public string Name
        {
            get { return _tableName; }
        }

        /// <summary>
        /// Counts documents, not rows: it walks rows whose ixid lies between ("", 1) and ("z", 1)
        /// and counts only the non-temporary ones at version 1, so a document with three versions
        /// adds one. There is no table-level fallback here: each row needs its own Read grant or is
        /// skipped.
        /// </summary>
        public int Count
        {
            get
            {
                var count = 0;
                using (var documents = _connection.Open<DocumentRecord>(_tableName))
                using (var recordsOnly = documents.FilterBetween("ixid", "", 1, "z", 1))
                {
                    while (recordsOnly.MoveNext())
                    {
                        if (!_session.PermissionsResolver.Can(Operations.Read, recordsOnly.Current))
                        {
                            continue;
                        }
                        if (recordsOnly.Current.Version == 1 && recordsOnly.Current.IsTemporary() == false)
                            count++;
                    }
                }
                return count;
            }
        }

        /// <summary>
        /// Returns default(T) instead of throwing when Get finds nothing; an AccessDeniedException
        /// from Get still propagates.
        /// </summary>
        public T this[DocumentId id]
        {
            get
            {
                var doc = Get(id);
                return doc == null ? default(T) : doc.Value;
            }
        }

        /// <summary>
        /// With no version, the first row the query yields is taken as the newest; with a version,
        /// the first row whose Version equals it. docFirstVersion is overwritten on every pass, so
        /// it ends as the last row, the earliest version. Example: rows v3, v2, v1 and version 2
        /// give the v2 body with v1 as first record. A version that matches no row returns null.
        /// </summary>
        public IDocumentEnvelope<T> Get(DocumentId id, Int32? version = null)
        {
            var docs = GetDocumentRecords(id);

            ConnectionExtension.Record<DocumentRecord> recordLatestVersion = null;
            ConnectionExtension.Record<DocumentRecord> docFirstVersion = null;

            foreach (var record in docs)
            {
                if (recordLatestVersion == null && (!version.HasValue || record.Value.Version == version))
                {
                    recordLatestVersion = record;
                }
                docFirstVersion = record;
            }
            if (recordLatestVersion == null)
            {
                return null; // Document not found
            }

            // Reading a temporary document pushes its expiry back, so each read keeps it alive
            // longer.
            if (recordLatestVersion.Value.IsTemporary())
            {
                _session.Engine.DocumentsStatus.IncreaseExpirationDate(recordLatestVersion.Value.Id);
            }

            return CreateEnvelope<T>(recordLatestVersion.Value, recordLatestVersion.Bookmark, docFirstVersion.Value);
        }

        /// <summary>
        /// Only the first attachment id is opened; a document without attachments gives
        /// Stream.Null, an empty stream, so callers never receive null here.
        /// </summary>
        public Stream OpenContentRead(IDocumentEnvelope<T> doc)
        {
            if (doc.Attachments != null && doc.Attachments.Length > 0)
            {
                var id = doc.Attachments[0];
                return _session.OpenAttachmentRead(id);
            }

            return Stream.Null;
        }

        /// <summary>
        /// Lazy iterator: the query runs and permissions are checked only as the caller enumerates.
        /// A row passes with Read on the whole table (fallbackOnNoEntries: true) or on that row;
        /// the first row that fails throws AccessDeniedException and ends the enumeration.
        /// </summary>
        private IEnumerable<ConnectionExtension.Record<DocumentRecord>> GetDocumentRecords(DocumentId id)
        {
            var records = ((Connection)_connection).Query<DocumentRecord>(_tableName)
                .Between("ixid", new object[] {id, Int32.MaxValue}, new object[] {id, Int32.MinValue})
                .ToEnumerableEnvelopes();
            // Verifies the permissions over the table and each row
            foreach (var record in records)
            {
                if (!_session.PermissionsResolver.Can(Operations.Read, _tableName, fallbackOnNoEntries: true)
                    && !_session.PermissionsResolver.Can(Operations.Read, record.Value))
                {
                    throw new AccessDeniedException(id);
                }
                yield return record;
            }
        }

        /// <summary>
        /// Yields one envelope per stored version in query order, each without a first record; it
        /// stays lazy, so access errors surface during enumeration.
        /// </summary>
        public IEnumerable<IDocumentEnvelope<T>> GetRevisions(DocumentId id)
        {
            return GetDocumentRecords(id).Select(x => CreateEnvelope<T>(x.Value, x.Bookmark));
        }

        public IEnumerable<IDocumentEnvelope<T>> Scan()
        {
            return ScanImpl(null);
        }

        /// <summary>
        /// Table-level check with fallbackOnNoEntries passed as true on every call; callers consult
        /// the per-record ACL separately when this fails.
        /// </summary>
        private bool Can(Operations operations)
        {
            return _session.PermissionsResolver.Can(operations, _tableName, fallbackOnNoEntries: true);
        }

        /// <summary>
        /// Produces one envelope per document. The first non-temporary row of each id sets
        /// lastRecord and its bookmark; later rows of that id are passed over until the one at
        /// version 1, where the filter, applied to lastRecord, decides and the envelope pairs
        /// lastRecord's body with that first row. A document with no version-1 row is never
        /// yielded.
        /// </summary>
        private IEnumerable<IDocumentEnvelope<T>> ScanImpl(Predicate<DocumentRecord> filter)
        {
            var queryBuilder = ((Connection)_connection).Query<DocumentRecord>(_tableName).Between("ixid",
                new object[] {"", Int32.MaxValue},
                new object[] {"z", Int32.MinValue});
            // Restrict by the user's roles if we don't have permissions
            if (!Can(Operations.Read)) queryBuilder.In("_ixacl", _session.UserContext.GetAclFor(Operations.Read).Cast<object>().ToArray());

            DocumentRecord lastRecord = null;
            Bookmark bookmark = new Bookmark();
            string lastDocId = "";

            foreach (var record in queryBuilder.ToEnumerableEnvelopes())
            {
                // Temporary rows are dropped before the id test, so when the newest row is
                // temporary the next non-temporary row of that id stands as lastRecord.
                if (record.Value.IsTemporary()) continue;
                if (lastDocId != record.Value.Id)
                {
                    lastRecord = record.Value;
                    bookmark = record.Bookmark;
                    lastDocId = record.Value.Id;
                }

                // Example: rows A v3, A v2, A v1 yield a single envelope, built at A v1 with A
                // v3's body and bookmark.
                if (record.Value.Version != 1)
                {
                    continue;
                }

                if (filter != null && !filter(lastRecord))
                {
                    continue;
                }

                var env = CreateEnvelope<T>(lastRecord, bookmark, record.Value);
                yield return env;
            }
        }

        /// <summary>
        /// Requires table-level Create only; the new record is version 1 with the user's default
        /// ACL. BeforeInsert fires before the status registration and the insert, the pending
        /// attachment is committed only after Insert returns, and AfterInsert fires last, so an
        /// exception from a trigger or the insert skips Commit.
        /// </summary>
        public DocumentId Add(T document, Action<Stream> writeContent, string comment, DocumentStatus status = DocumentStatus.None)
        {
            if (!Can(Operations.Create))
            {
                throw new AccessDeniedException();
            }

            // The id comes from the session, keyed by the collection name, before any cursor is
            // opened.
            var id = _session.GenerateId(Name);

            using (var documents = _connection.OpenForUpdate<DocumentRecord>(_tableName))
            using (var pendingAttachment = _attachments.AddPending(writeContent))
            {
                var record = CreateDocumentRecord(document, id, 1, comment, pendingAttachment.AttachmentId.ToAttachmentList(), (int)status);

                var args = CreateTriggerArgs(null, record);
                Triggers.FireTriggers(_tableName, TriggerKind.BeforeInsert, args);

                // Temporary documents are registered with DocumentsStatus ahead of the row insert.
                if (record.IsTemporary())
                {
                    _session.Engine.DocumentsStatus.Add(_connection, id);
                }
                documents.Insert(record);
                pendingAttachment.Commit();

                Triggers.FireTriggers(_tableName, TriggerKind.AfterInsert, args);
            }

            return id;
        }

        /// <summary>
        /// Finds the newest row of id, checks Write on the table or on that row, then either
        /// rewrites it in place or inserts version + 1. The in-place path removes the old
        /// attachments after the row is updated, but only when writeContent produced a new
        /// attachment; the new-version path leaves older rows and their attachments as they were.
        /// </summary>
        public void Update(DocumentId id, T document, Action<Stream> writeContent, string comment, bool newVersion)
        {
            // Empty when a new row is inserted; for an in-place update only these columns are
            // named, and acl, status, version and created are not among them.
            var columnNames = newVersion ? new string[0] : new[] { "bson", "meta", "modified", "modifiedby", "comment", "attachments" };
            // Avoid unnecessary recalculation of the attachments index when updating the same version
            using (var documents = _connection.Open<DocumentRecord>(_tableName))
            using (var docsFiltered = FilterById<DocumentRecord, DocumentRecord>(documents, (string)id))
            using (var updateableDocuments = _connection.OpenForUpdate<DocumentRecord>(_tableName, columnNames))
            {
                if (!docsFiltered.MoveNext())
                {
                    throw new DocumentNotFoundException(_tableName, id);
                }
                // The first row the filter yields is treated as the newest version.
                var oldRecord = docsFiltered.Current;

                if (!Can(Operations.Write) && !_session.PermissionsResolver.Can(Operations.Write, oldRecord))
                {
                    throw new AccessDeniedException(id);
                }

                TriggerArgs args;
                using (var pendingAttachment = _attachments.AddPending(writeContent))
                {
                    DocumentRecord updatedRecord;
                    if (newVersion == false)
                    {
                        // Overwrites the latest version in place. The version number stays as it
                        // was; the comment is the one given.
                        updatedRecord = CreateDocumentRecord(document, id, oldRecord.Version, comment,
                            oldRecord.Attachments.ReplaceAttachment(pendingAttachment.AttachmentId), oldRecord.Status, oldRecord.CreatedBy);
                        args = CreateTriggerArgs(oldRecord, updatedRecord);
                        Triggers.FireTriggers(_tableName, TriggerKind.BeforeUpdate, args);
                        updateableDocuments.UpdateWhereCurrentOf(docsFiltered, updatedRecord);
                        if (pendingAttachment.AttachmentId.HasValue)
                        {
                            _attachments.Remove(oldRecord.Attachments);
                        }
                        // do not touch version here, so we will overwrite previous version one-time only
                    }
                    else
                    {
                        // CreatedBy and Status are carried over from the old row, so the new
                        // version keeps the original author and status.
                        updatedRecord = CreateDocumentRecord(document, id, oldRecord.Version + 1, comment,
                            oldRecord.Attachments.ReplaceAttachment(pendingAttachment.AttachmentId), oldRecord.Status, oldRecord.CreatedBy);
                        // Without this the new version would keep the current user's default ACL
                        // from CreateDocumentRecord; the clone copies the old ACL so the two rows
                        // do not share one array.
                        updatedRecord.Acl = (int[])oldRecord.Acl.Clone();
                        args = CreateTriggerArgs(oldRecord, updatedRecord);
                        Triggers.FireTriggers(_tableName, TriggerKind.BeforeUpdate, args);
                        updateableDocuments.Insert(updatedRecord);
                    }
                    pendingAttachment.Commit();
                }

                // Fired after the pending attachment is committed and disposed, while the cursors
                // are still open.
                Triggers.FireTriggers(_tableName, TriggerKind.AfterUpdate, args);
            }
        }

        /// <summary>
        /// Deletes every version of id. BeforeDelete fires once, with the first row as old record,
        /// before anything is deleted; AfterDelete fires once with the same args after the cursors
        /// close. When no row matches, DocumentNotFoundException is thrown and no trigger fires.
        /// </summary>
        public void Remove(DocumentId id)
        {
            var fired = 0; // How many records were removed.
            TriggerArgs args = null;
            using (var documents = _connection.Open<DocumentRecord>(_tableName))
            using (var removableDocuments = _connection.OpenForUpdate<DocumentRecord>(_tableName))
            using (var docsFiltered = FilterById<DocumentRecord, DocumentRecord>(documents, (string)id))
            {
                while (docsFiltered.MoveNext())
                {
                    if (!Can(Operations.Delete) && !_session.PermissionsResolver.Can(Operations.Delete, docsFiltered.Current))
                        throw new AccessDeniedException(id);

                    if (args == null)
                    {
                        args = CreateTriggerArgs(docsFiltered.Current, null);
                        Triggers.FireTriggers(_tableName, TriggerKind.BeforeDelete, args);
                    }

                    // Attachment ids and the temporary flag are captured before the row is deleted
                    // and used after it.
                    var attachments = docsFiltered.Current.Attachments;
                    var isTemporary = docsFiltered.Current.IsTemporary();
                    removableDocuments.DeleteWhereCurrentOf(docsFiltered);
                    _attachments.Remove(attachments);
                    // DocumentsStatus.Remove runs once per temporary version, with the same id
                    // each time.
                    if (isTemporary)
                    {
                        _session.Engine.DocumentsStatus.Remove(_connection, id);
                    }
                    fired++;
                }
            }
            if (fired == 0)
            {
                throw new DocumentNotFoundException(_tableName, id);
            }
            Triggers.FireTriggers(_tableName, TriggerKind.AfterDelete, args);
        }

        /// <summary>
        /// A null selector scans everything, and so does one for which BuildFilter returns null.
        /// Otherwise each document's newest non-temporary row is turned into JSON by ToJsonDoc and
        /// tested, so selectors match current content and metadata. Results are materialized into
        /// an array.
        /// </summary>
        public IDocumentEnvelope<T>[] Find(JObject selector = null)
        {
            if (selector == null) return Scan().ToArray();
            var filter = QueryImpl.BuildFilter(_session, _tableName, selector);
            return filter == null
                ? ScanImpl(null).ToArray()
                : ScanImpl(record => filter(ToJsonDoc(record))).ToArray();
        }

        /// <summary>
        /// Adds _id, _version, _createdBy and _modifiedBy to the loaded body so selectors can test
        /// them; a body field with one of those names is overwritten.
        /// </summary>
        private static JObject ToJsonDoc(DocumentRecord d)
        {
            var json = Bson.Load(d.Bson);
            json["_id"] = JToken.FromObject(d.Id);
            json["_version"] = JToken.FromObject(d.Version);
            json["_createdBy"] = JToken.FromObject(d.CreatedBy);
            json["_modifiedBy"] = JToken.FromObject(d.ModifiedBy);
            return json;
        }

        /// <summary>
        /// Recognizes a selector that is only an _id: {"_id": "a1"} gives "a1", while {"_id": "a1",
        /// "x": 1}, an empty _id or no _id give null and send Remove to the filter path.
        /// </summary>
        static string ParseIdQuery(JObject selector)
        {
            if (selector == null || selector.Properties().Count() != 1) return null;
            var id = selector.GetString("_id");
            if (!String.IsNullOrEmpty(id)) return id;
            return null;
        }

        /// <summary>
        /// A null selector throws ArgumentNullException. A pure _id selector goes to Remove(id) and
        /// reports 1, or throws DocumentNotFoundException when nothing matches. If BuildFilter
        /// yields null, nothing is deleted and 0 is returned, unlike Find, which then matches
        /// everything. The count is of documents, not rows.
        /// </summary>
        public int Remove(JObject selector)
        {
            if (selector == null) throw new ArgumentNullException("selector");

            var id = ParseIdQuery(selector);
            if (id != null)
            {
                Remove(id);
                return 1;
            }

            var filter = QueryImpl.BuildFilter(_session, _tableName, selector);
            var deletedCount = 0;

            if (filter == null) return deletedCount;

            // lastId holds the document being deleted and lastNotId the one the filter rejected,
            // so the filter runs once per document, on the first row reached.
            var lastId = "";
            var lastNotId = "";

            // Without the table-level Delete grant, rows are checked one by one, and rows lacking
            // Delete are skipped silently rather than throwing.
            var hasAcl = !Can(Operations.Delete);

            var removeArgs = new List<TriggerArgs>();
            using (var documents = _connection.Open<DocumentRecord>(_tableName))
            using (var recordsOnly = documents.FilterBetween("ixid", "", int.MaxValue, "z", int.MinValue))
            using (var removableDocuments = _connection.OpenForUpdate<DocumentRecord>(_tableName))
            {
                while (recordsOnly.MoveNext())
                {
                    if (hasAcl && !_session.PermissionsResolver.Can(Operations.Delete, recordsOnly.Current)) continue;
                    var doc = recordsOnly.Current;
                    // Example: rows A v2, A v1, B v1 with A matching: A v2 is tested, deleted and
                    // sets lastId, A v1 is deleted here without a test, and B v1 resets both
                    // markers and is tested.
                    if (lastId == doc.Id)
                    {
                        removableDocuments.DeleteWhereCurrentOf(recordsOnly);
                        _attachments.Remove(doc.Attachments);
                        if (doc.IsTemporary())
                        {
                            _session.Engine.DocumentsStatus.Remove(_connection, doc.Id);
                        }
                        continue;
                    }
                    if (lastNotId == doc.Id) continue;

                    lastId = "";
                    lastNotId = "";

                    if (!filter(ToJsonDoc(doc))) 
                    {
                        lastNotId = doc.Id;
                        continue;
                    }

                    // BeforeDelete fires once per document, before its first row is deleted; the
                    // args are kept so AfterDelete can fire for each after the cursors close.
                    var args = CreateTriggerArgs(recordsOnly.Current, null);
                    Triggers.FireTriggers(_tableName, TriggerKind.BeforeDelete, args);
                    
                    removeArgs.Add(args);

                    removableDocuments.DeleteWhereCurrentOf(recordsOnly);
                    _attachments.Remove(doc.Attachments);

                    if (doc.IsTemporary())
                    {
                        _session.Engine.DocumentsStatus.Remove(_connection, doc.Id);
                    }

                    lastId = doc.Id;
                    deletedCount++;
                }
            }

            // Fired in deletion order, one per document, once all rows are gone and the cursors
            // are disposed.
            removeArgs.ForEach(triggerArgs => Triggers.FireTriggers(_tableName, TriggerKind.AfterDelete, triggerArgs));

            return deletedCount;
        }

        /// <summary>
        /// Reads the ACL of the first row found for id, needing Read on the table or on that row.
        /// Each packed int is cast to AclEntryPacked, its role id looked up in the role table,
        /// entries whose role is not found dropped, and the rest merged by AccessControlEntry.Merge
        /// into role name and operations pairs.
        /// </summary>
        public IEnumerable<AccessControlEntry> RetrieveAcl(DocumentId id)
        {
            using (var documents = _connection.Open<DocumentRecord>(_tableName))
            using (var docsFiltered = FilterById<DocumentRecord, DocumentRecord>(documents, (string)id))
            {
                if (!docsFiltered.MoveNext())
                {
                    throw new DocumentNotFoundException(_tableName, id);
                }
                if (!Can(Operations.Read) && !_session.PermissionsResolver.Can(Operations.Read, docsFiltered.Current))
                {
                    throw new AccessDeniedException(id);
                }
                //not in a read transaction but it doesn't matter as this action won't modify the data
                return AccessControlEntry.Merge(docsFiltered.Current.Acl.Cast<int>()
                    .Select(item => new
                    {
                        item,
                        acl = (AclEntryPacked) item
                    })
                    .Select(a => new
                    {
                        acl = a,
                        role = ((Connection)_connection).Query<RoleRecord>(null)
                        .Equals("ixid", a.acl.Role).ToEnumerable().SingleOrDefault()
                    })
                    .Where(a => a.role != null)
                    .Select(a => new AccessControlEntry(a.role.Name, a.acl.acl.Operations)));
            }
        }

        /// <summary>
        /// Needs Manage on the first row, with no table-level fallback. Personal-role entries
        /// already on the document are kept whatever newAcl says; new entries are resolved by role
        /// name, those with an unknown name or naming a personal role are dropped, and the kept
        /// personal entries are appended. The same ACL is then written to every version.
        /// </summary>
        public void ReplaceAcl(DocumentId id, IEnumerable<AccessControlEntry> newAcl)
        {
            var columnNames = new[] { "acl" };
            using (var documents = _connection.Open<DocumentRecord>(_tableName))
            using (var documentFiltered = FilterById<DocumentRecord, DocumentRecord>(documents, (string)id))
            using (var updatableDocuments = _connection.OpenForUpdate<DocumentRecord>(_tableName, columnNames))
            {
                if (documentFiltered.MoveNext())
                {
                    var updatedRecord = documentFiltered.Current;
                    if (!_session.PermissionsResolver.Can(Operations.Manage, updatedRecord))
                    {
                        throw new AccessDeniedException();
                    }

                    var personal = Acl.Merge(updatedRecord.Acl)
                        .Select(a => new { a, e = (AclEntryPacked)a })
                        .Select(a => new { entry = a, r = RoleRecordHelpers.FindRoleById(_connection, a.e.Role) })
                        .Where(a => a.r != null && a.r.Type == RoleType.Personal)
                        .Select(a => a.entry.e).ToArray();
                    // Those are assigned to a unique user and can't be changed
                    var personalRoles = new HashSet<int>(personal.Select(e => e.Role));

                    var acl = AccessControlEntry.Merge(newAcl)
                        .Select(e => new { e, role = RoleRecordHelpers.FindRoleByName(_connection, e.Role) })
                        .Where(a => a.role != null && !personalRoles.Contains(a.role.Id))
                        .Select(a => (AclEntryPacked)AclEntryPacked.Make(a.role.Id, a.e.Operations))
                        .ToArray().Concat(personal).ToArray();
                    // Cloned before the ACL changes so the trigger args hold both the old and new
                    // ACL of the first row.
                    var updatedRecordFirstVersion = updatedRecord.Clone();
                    updatedRecord.Acl = Acl.Split(acl.Select(e => (int)e).ToArray());
                    
                    // Trigger args describe the first row only; the other versions are updated
                    // without args.
                    var args = CreateAclTriggerArgs(updatedRecordFirstVersion, updatedRecord);
                    Triggers.FireTriggers(_tableName,TriggerKind.BeforeAclUpdate, args);
                    updatableDocuments.UpdateWhereCurrentOf(documentFiltered, updatedRecord);
                    while (documentFiltered.MoveNext()) // update all versions
                    {
                        updatedRecord = documentFiltered.Current;
                        updatedRecord.Acl = Acl.Split(acl.Select(e => (int) e).ToArray());
                        updatableDocuments.UpdateWhereCurrentOf(documentFiltered, updatedRecord);
                    }
                    // Fired while the cursors are still open, after all versions are written.
                    Triggers.FireTriggers(_tableName, TriggerKind.AfterAclUpdate, args);

                    return;
                }
                // Reached only when no row matched id.
                throw new DocumentNotFoundException(_tableName, id);
            }
        }

        /// <summary>
        /// Writes the status column on every version of id, checking Write on the table or on each
        /// row; no triggers fire. The rebuilt record copies the row's fields and carries the new
        /// status. With no matching row, DocumentNotFoundException is thrown before DocumentsStatus
        /// is touched.
        /// </summary>
        public void ChangeStatus(DocumentId id, DocumentStatus status)
        {
            var columnNames = new[] { "status" };
            var count = 0;
            using (var documents = _connection.Open<DocumentRecord>(_tableName))
            using (var docsFiltered = FilterById<DocumentRecord, DocumentRecord>(documents, (string)id))
            using (var updatableDocuments = _connection.OpenForUpdate<DocumentRecord>(_tableName, columnNames))
            {
                while (docsFiltered.MoveNext())
                {
                    var doc = docsFiltered.Current;
                    if (!Can(Operations.Write) && !_session.PermissionsResolver.Can(Operations.Write, doc))
                    {
                        throw new AccessDeniedException(id);
                    }
                    var updatedRecord = new DocumentRecord(id, doc.Version, doc.Bson, Bson.ToBson(new JObject()), doc.Acl,
                        doc.Created, doc.Modified, doc.CreatedBy, doc.ModifiedBy, doc.Comment, doc.Attachments, (int)status);
                    updatableDocuments.UpdateWhereCurrentOf(docsFiltered, updatedRecord);
                    count++;
                }
            }
            if (count == 0)
            {
                throw new DocumentNotFoundException(_tableName, id);
            }

            // Expires is tested as a flag, so it may be combined with other status bits. It is
            // registered only once the rights check has passed on every version.
            if ((status & DocumentStatus.Expires) == DocumentStatus.Expires)
            {
                _session.Engine.DocumentsStatus.Add(_connection, id);
            }
            else
            {
                _session.Engine.DocumentsStatus.Remove(_connection, id);
            }
        }

        /// <summary>
        /// The range from (id, Int32.MaxValue) to (id, Int32.MinValue) covers every version number
        /// of the one id, so callers see all its versions and treat the first as newest.
        /// </summary>
        private static ICursor<Txm, Tx> FilterById<Txm, Tx>(ICursor<Txm, Tx> cursor, string id)
        {
            return cursor.FilterBetween("ixid", id, Int32.MaxValue, id, Int32.MinValue);
        }

        /// <summary>
        /// Either record may be null: Add passes no old record and both Remove overloads pass no
        /// new one. Envelopes are built as JObject with Bookmark.Empty, so triggers see untyped
        /// JSON and no table position.
        /// </summary>
        private TriggerArgs CreateTriggerArgs(DocumentRecord oldRecord, DocumentRecord newRecord)
        {
            var oldEnvelope = oldRecord.IfNotNull(record => CreateEnvelope<JObject>(record, Bookmark.Empty));
            var newEnvelope = newRecord.IfNotNull(record => CreateEnvelope<JObject>(record, Bookmark.Empty));
            return new TriggerArgs(
                _session,
                oldEnvelope,
                newEnvelope,
                oldRecord.IfNotNull(a => (DocumentStatus)a.Status),
                newRecord.IfNotNull(a => (DocumentStatus)a.Status)
                );
        }

        /// <summary>
        /// Unlike CreateTriggerArgs, this reads Acl from both records directly, so both must be
        /// non-null; ReplaceAcl, its only caller, passes both.
        /// </summary>
        private AclTriggerArgs CreateAclTriggerArgs(DocumentRecord oldRecord, DocumentRecord newRecord)
        {
            var oldEnvelope = oldRecord.IfNotNull(record => CreateEnvelope<JObject>(record, Bookmark.Empty));
            var newEnvelope = newRecord.IfNotNull(record => CreateEnvelope<JObject>(record, Bookmark.Empty));
            return new AclTriggerArgs(
                _session,
                oldEnvelope,
                newEnvelope,
                oldRecord.IfNotNull(a => (DocumentStatus)a.Status),
                newRecord.IfNotNull(a => (DocumentStatus)a.Status),
                CreateAcl(oldRecord.Acl),
                CreateAcl(newRecord.Acl)
                );
        }

        /// <summary>
        /// Acl.Merge combines the stored ints first; the result is an array, so the role lookups
        /// run here rather than when the caller reads it.
        /// </summary>
        private AccessControlEntry[] CreateAcl(int[] aclInts)
        {
            return Acl.Merge(aclInts)
                .Select(a => new { a, e = (AclEntryPacked)a })
                // Convert to records
                .Select(a => new { entry = a, role = RoleRecordHelpers.FindRoleById(_connection, a.e.Role) })
                // Filter out those unresolvable
                .Where(a => a.role != null)
                // Convert back, keeping the roles
                .Select(a => new AccessControlEntry(a.role.Name, a.entry.e.Operations)).ToArray();
        }

        /// <summary>
        /// Admins get Operations.All; others get the bitwise OR of operations from ACL entries
        /// whose role id is among their roles, starting from 0, so no matching entry means no
        /// operations. Example: entries (role 5, Read) and (role 7, Write) for a user in roles 5
        /// and 9 give Read.
        /// </summary>
        private IDocumentEnvelope<TValue> CreateEnvelope<TValue>(DocumentRecord record, Bookmark bookmark, DocumentRecord firstRecord = null)
        {
            var userRoles = new HashSet<int>(_session.UserContext.RoleIds);

            var operations = _session.UserContext.IsAdmin
                ? Operations.All
                : record.Acl.Select((item) => new { item, acl = (AclEntryPacked)item })
                    .Where(a => userRoles.Contains(a.acl.Role))
                    .Select(a => a.acl.Operations)
                    .Aggregate((Operations)0, (acc, val) => acc | val);

            var document = Bson.FromBson<TValue>(record.Bson);
            return DocumentEnvelope.Create(record, document, bookmark, operations, firstRecord);
        }

        /// <summary>
        /// Created and modified both get the same UTC now, and for in-place updates created is not
        /// in the column list. createdBy falls back to the author when null or whitespace, as in
        /// Add; the ACL is the current user's default, which Update's new-version path replaces. A
        /// null attachments array becomes empty, and meta is an empty JSON object in BSON.
        /// </summary>
        private DocumentRecord CreateDocumentRecord(T document, String id, Int32 version, String comment, Int32[] attachments, long status = (int)DocumentStatus.None, string createdBy = null)
        {
            var bytes = Bson.ToBson(document);
            var acl = _session.UserContext.GetDefaultAcl().ToList();
            var nowUtc = DateTime.UtcNow;
            var modifiedBy = _session.Author.Name;
            if (String.IsNullOrWhiteSpace(createdBy))
            {
                createdBy = _session.Author.Name;
            }

            return new DocumentRecord(id, version, bytes, Bson.ToBson(new JObject()), acl.ToArray(), nowUtc, nowUtc, createdBy, modifiedBy, comment, attachments ?? new int[0], status);
        }
    }
}
