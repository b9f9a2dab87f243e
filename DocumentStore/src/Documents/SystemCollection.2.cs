/*
 * Provides the common behaviour for collections stored in ordinary tables rather than as versioned
 * documents. Subclasses supply only the mapping between records and documents, and between
 * documents and ids. Every operation checks table-level permission through the session's
 * PermissionsResolver, with isDocument false. Reads that are denied come back empty or null, while
 * writes that are denied throw. Add, Update and Remove fire the engine's Before and After triggers
 * around the cursor change, using envelopes synthesized by CreateEnvelope, which always report
 * version 1. Content streams, status changes and ACLs are refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using CaltaBex.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CaltaBex.Impl;
using CaltaBex.Esent;

namespace CaltaBex.Documents {
    abstract class SystemCollection<T, TRec> : IDocumentCollection<T> {
        readonly DocumentSession _documentSession;
        readonly IConnection _c;

        public string Name { get; private set; }
        readonly string _tableName;
        readonly string _idIndexName;

        protected SystemCollection(DocumentSession documentSession, IConnection c, string collectionName, string tableName, string idIndexName) {
            if(documentSession == null)
                throw new ArgumentNullException("documentSession");
            _documentSession = documentSession;
            _c = c;
            _tableName = tableName;
            _idIndexName = idIndexName;
            Name = collectionName;
        }

        bool Can(Operations operations) {
            // Passes the collection name, not the table name, and isDocument false, so only a
            // "$root" grant or a grant on this Name allows the operation; a "$documents" grant
            // does not.
            return _documentSession.PermissionsResolver.Can(operations, this.Name, false);
        }

        public virtual int Count {
            // Walks the whole table on every call. Without Read permission, Scan yields nothing,
            // so the count is 0.
            get { return Scan().Count(); }
        }

        public virtual IEnumerable<IDocumentEnvelope<T>> Scan() {
            // A caller without Read permission gets an empty sequence rather than an exception, so
            // Find, Count and Remove by selector all see an empty collection.
            if(!Can(Operations.Read))
                yield break;

            using(var cursor = _c.Open<TRec>(_tableName)) {
                while(cursor.MoveNext()) {
                    var doc = MapRecord(cursor.Current);
                    // The cursor's bookmark is kept in the envelope so that it refers to the exact
                    // row read.
                    var e = CreateEnvelope((DocumentId)GetDocumentId(cursor.Current), doc, cursor.Bookmark);
                    yield return e;
                }
            }
        }

        protected abstract T MapRecord(TRec current);
        protected abstract TRec MapDocument(T doc);
        protected abstract string GetDocumentId(TRec arg);
        protected abstract object GetRecordId(DocumentId id);

        /// <summary>
        /// The returned field names are passed to OpenForUpdate in Update, and subclasses override
        /// this method to list them.
        /// </summary>
        protected virtual string[] GetUpdateableFields() {
            return new string[0];
        }

        public T this[DocumentId id] {
            // Returns default(T) when Get returns null, which happens when the id is missing, when
            // Read is denied, or when a version other than 1 is asked for.
            get { return Get(id).IfNotNull(e => e.Value); }
        }

        public virtual IDocumentEnvelope<T> Get(DocumentId id, int? version = null) {
            if(Can(Operations.Read)) {
                // Every envelope built here carries version 1, so any other requested version
                // finds nothing and falls through to null.
                if(version == null || version == 1) {
                    // Without an id index, the method falls back to a full scan that compares each
                    // record's id.
                    if(string.IsNullOrEmpty(_idIndexName)) {
                        return Scan().FirstOrDefault(envelope => envelope.Id == id);
                    }
                    using(var cursor = _c.Open<TRec>(_tableName)) {
                        // GetRecordId turns the DocumentId into the key value the id index
                        // expects.
                        using(var filtered = cursor.FilterEquals(_idIndexName,  GetRecordId(id))) {
                            if(filtered.MoveNext()) {
                                var cd = MapRecord(filtered.Current);
                                return CreateEnvelope(id, cd, filtered.Bookmark);
                            }
                        }
                    }
                }
            }
            return null;
        }

        public Stream OpenContentRead(IDocumentEnvelope<T> doc) {
            throw new NotSupportedException("Not supported for system collections");
        }

        public void ChangeStatus(DocumentId id, DocumentStatus status) {
            throw new NotSupportedException("Not supported for system collections");
        }

        public IEnumerable<IDocumentEnvelope<T>> GetRevisions(DocumentId id) {
            // Yields exactly one item, which is null when Get finds nothing.
            yield return this.Get(id);
        }

        public DocumentId Add(T document, Action<Stream> writeContent, string comment, DocumentStatus status) {
            if(!Can(Operations.Create)) {
                throw new AccessDeniedException();
            }
            using(var cursor = _c.OpenForUpdate<TRec>(_tableName)) {
                // The record's id is only known after the insert, so BeforeInsert sees
                // DocumentId.Null and an empty bookmark.
                var eventArgs = new TriggerArgs(_documentSession, null, 
                    CreateEnvelope(DocumentId.Null, document, Bookmark.Empty).AsUntyped(), DocumentStatus.NotSet, DocumentStatus.NotSet);
                Triggers.FireTriggers(Name, TriggerKind.BeforeInsert, eventArgs);
                var rec = MapDocument(document);
                var bm = cursor.Insert(rec);
                // The cursor is moved to the new row so that the id and values read back are those
                // actually stored, including any the table assigned.
                cursor.Goto(bm);
                var docId = GetDocumentId(cursor.Current);
                // AfterInsert receives the row as re-read from the table, which can differ from
                // the document passed in.
                eventArgs = new TriggerArgs(_documentSession, null, CreateEnvelope((DocumentId)docId, MapRecord(cursor.Current), cursor.Bookmark).AsUntyped(), DocumentStatus.NotSet, DocumentStatus.NotSet);
                Triggers.FireTriggers(Name, TriggerKind.AfterInsert, eventArgs);
                return (DocumentId)docId;
            }
        }

        public virtual void Update(DocumentId id, T document, Action<Stream> writeContent, string a, bool __) {
            if(!Can(Operations.Update)) {
                throw new AccessDeniedException();
            }
            // The update cursor is opened with the subclass's updatable field list.
            using(var cursor = _c.OpenForUpdate<TRec>(_tableName, GetUpdateableFields())) {
                // A missing record is reported as DocumentNotFoundException before any trigger
                // fires.
                var bm = LocateRecord(id, cursor);
                if(bm.IsEmpty) {
                    throw new DocumentNotFoundException(_tableName, id);
                }
                cursor.Goto(bm);

                // The old values come from the stored row and the new ones from the incoming
                // document. The same arguments are reused for both BeforeUpdate and AfterUpdate,
                // so AfterUpdate does not see a re-read row.
                var existing = CreateEnvelope(id, MapRecord(cursor.Current), cursor.Bookmark);
                var updated = CreateEnvelope(id, document, Bookmark.Empty);
                var eventArgs = new TriggerArgs(_documentSession, existing.AsUntyped(),
                    updated.AsUntyped(), DocumentStatus.NotSet, DocumentStatus.NotSet);
                Triggers.FireTriggers(Name, TriggerKind.BeforeUpdate, eventArgs);
                var rec = MapDocument(document);
                // Writes at the cursor's current row, which is why Goto must come first.
                cursor.Update(rec);
                Triggers.FireTriggers(Name, TriggerKind.AfterUpdate, eventArgs);
            }
        }

        public virtual void Remove(DocumentId id) {
            if(!Can(Operations.Remove)) {
                throw new AccessDeniedException();
            }
            using(var cursor = _c.OpenForUpdate<TRec>(_tableName)) {
                var bm = LocateRecord(id, cursor);
                if(bm.IsEmpty) {
                    throw new DocumentNotFoundException(_tableName, id);
                }
                // The cursor is positioned first, so the trigger receives the row being deleted
                // and Delete removes that same row.
                cursor.Goto(bm);
                var eventArgs = new TriggerArgs(_documentSession, CreateEnvelope(id, MapRecord(cursor.Current), cursor.Bookmark).AsUntyped(), 
                    null, DocumentStatus.NotSet, DocumentStatus.NotSet);
                Triggers.FireTriggers(Name, TriggerKind.BeforeDelete, eventArgs);

                cursor.Delete();
                Triggers.FireTriggers(Name, TriggerKind.AfterDelete, eventArgs);
            }
        }

        /// <summary>
        /// Returns Bookmark.Empty when nothing matches, and callers test IsEmpty on it. With an id
        /// index this is a single equality lookup. Without one, it is a forward walk from the
        /// cursor's current position that stops at the first matching id.
        /// </summary>
        Bookmark LocateRecord(DocumentId id, ICursor<TRec, TRec> cursor) {
            if(!string.IsNullOrEmpty(_idIndexName)) {
                using(var filtered = cursor.FilterEquals(_idIndexName, GetRecordId(id))) {
                    if(filtered.MoveNext())
                        return filtered.Bookmark;
                }
            } else {
                while(cursor.MoveNext()) {
                    if((DocumentId)GetDocumentId(cursor.Current) == id)
                        return cursor.Bookmark;
                }
            }
            return Bookmark.Empty;
        }

        public IDocumentEnvelope<T>[] Find(JObject selector = null) {
            if(selector == null)
                return this.Scan().ToArray();
            // A null filter from BuildFilter means the selector places no constraint, so every
            // scanned record is returned.
            var filter = QueryImpl.BuildFilter(_documentSession, typeof(T), selector);
            return (filter == null ? this.Scan() : this.Scan().Where(record => filter(ToJsonDoc(record)))).ToArray();
        }

        static JObject ToJsonDoc(IDocumentEnvelope<T> d) {
            var jsondoc = JObject.FromObject(d.Value);
            // _id and _version are added so that selectors can match on them, and _version is
            // always 1 here.
            jsondoc["_id"] = JToken.FromObject(d.Id);
            jsondoc["_version"] = JToken.FromObject(d.Version);
            return jsondoc;
        }

        static IDocumentEnvelope<T> CreateEnvelope(DocumentId id, T value, Bookmark bookmark) {
            // Builds a placeholder document record with version 1, empty byte arrays, today's date
            // as both timestamps, "system" as the owner fields and no ACL entries. The envelope is
            // given Operations.None.
            return DocumentEnvelope.Create(new DocumentRecord((string)id, 1, new byte[]{}, new byte[]{}, new int[]{}, DateTime.Today, DateTime.Today, "system", "system", "system record", new int[]{}, 0L), 
                value, bookmark, Operations.None, null);
        }

        public IEnumerable<AccessControlEntry> RetrieveAcl(DocumentId id) {
            throw new AccessDeniedException("System collection has no ACL.");
        }
         
        public void ReplaceAcl(DocumentId id, IEnumerable<AccessControlEntry> newAcl) {
            throw new AccessDeniedException("System collection has no ACL.");
        }

        public int Remove(JObject selector) {
            // Matches are collected into an array first, and each one is then removed by id, which
            // checks Remove permission and locates the row again. If one removal throws, the
            // earlier ones stay removed. For example, three matches give three Remove calls and a
            // return value of 3. Without Read permission, Find returns nothing, so the result is
            // 0.
            var envelopes = this.Find(selector);
            foreach(var envelope in envelopes) {
                Remove(envelope.Id);
            }
            return envelopes.Length;
        }

        /// <summary>
        /// The trigger registry is fetched from the session's engine on each access.
        /// </summary>
        DocumentEngineTriggers Triggers { get { return _documentSession.Engine.Triggers; } }
    }
}
