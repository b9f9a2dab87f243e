/*
 * Exposes internal system tables (roles and system settings) through the same document-collection
 * interface as ordinary collections, and defines the record types and table setup for settings and
 * temporary document info. Each nested collection supplies only the mapping between its record and
 * document types and how ids are read and parsed; the generic base does permission checks, cursor
 * work and trigger firing. Every operation checks the session's permissions for the collection
 * name first. Add, Update and Remove fire Before and After triggers around the table change, with
 * both calls inside one open update cursor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using CaltaBex.Common;
using CaltaBex.Esent;
using CaltaBex.Impl;

namespace CaltaBex.Documents
{
    internal class SystemCollection
    {
        #region Roles
        /// <summary>
        /// Maps role rows, which store permissions as two parallel arrays, to Role documents that
        /// hold a list of Permission objects.
        /// </summary>
        internal sealed class Roles : SystemCollection<Role, RoleRecord>
        {
            public Roles(DocumentSession documentSession, IConnection c)
                : base(documentSession, c, "$roles", RoleRecord.TableName, RoleRecord.IdIndexName)
            {
            }

            /// <summary>
            /// Pairs each OpNames entry with the Perms entry at the same position, so Perms needs
            /// at least as many entries as OpNames. Example: OpNames ["$root"] and Perms [All] give
            /// one Permission("$root", All).
            /// </summary>
            protected override Role MapRecord(RoleRecord current)
            {
                var permissions = current.OpNames.Select((s, i) => new Permission(s, current.Perms[i])).ToArray();
                return new Role(current.Id, current.Name, permissions) {Type = current.Type};
            }

            protected override RoleRecord MapDocument(Role doc)
            {
                return MapDocumentImpl(doc);
            }

            /// <summary>
            /// Static so that CreatePredefinedRoles can map roles without a collection instance; it
            /// splits Permissions back into parallel name and operation arrays.
            /// </summary>
            private static RoleRecord MapDocumentImpl(Role doc)
            {
                var opNames = doc.Permissions.Select(p => p.Object).ToArray();
                var ops = doc.Permissions.Select(p => p.Ops).ToArray();
                return new RoleRecord(doc.Id, doc.Name, opNames, ops, (int) doc.Type, new int[0]);
            }

            protected override string GetDocumentId(RoleRecord arg)
            {
                return arg.Id.ToString(CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Turns a text id into the int key used by the id index; text that does not parse,
            /// such as "abc", gives null.
            /// </summary>
            protected override object GetRecordId(DocumentId id)
            {
                int intId;
                if (int.TryParse(id, out intId))
                    return intId;
                return null;
            }

            /// <summary>
            /// Inserts the three built-in roles: Administrator with all operations on "$root",
            /// Everyone with read on "$sysdata", and Anonymous with no permissions.
            /// </summary>
            public static void CreatePredefinedRoles(IConnection connection)
            {
                using (var c = connection.OpenForUpdate<RoleRecord>())
                {
                    Role[] roles =
                        new[]
                        {
                            new Role("Administrator", new Permission("$root", Operations.All)),
                            new Role("Everyone", new Permission("$sysdata", Operations.Read)), new Role("Anonymous")
                        };

                    foreach (var role in roles)
                    {
                        var r = MapDocumentImpl(role);
                        c.Insert(r);
                    }
                }
            }
        }
        #endregion

        #region SysData
        internal sealed class SysDataCollection : SystemCollection<SystemData, SystemDataRecord>
        {
            public SysDataCollection(DocumentSession documentSession, IConnection c)
                : base(documentSession, c, "$sysdata", SystemDataRecord.TableName, SystemDataRecord.IdIndexName)
            {
            }

            protected override SystemData MapRecord(SystemDataRecord current)
            {
                return new SystemData((SysValue) current.Key, current.Value, current.Comment);
            }

            protected override SystemDataRecord MapDocument(SystemData doc)
            {
                return MapDocumentImpl(doc);
            }

            private static SystemDataRecord MapDocumentImpl(SystemData doc)
            {
                return new SystemDataRecord((int) doc.Key, doc.Value, doc.Comment);
            }

            protected override string GetDocumentId(SystemDataRecord arg)
            {
                return arg.Key.ToString(CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Returns the key as a SysValue rather than a plain int, and null when the id is not
            /// an integer.
            /// </summary>
            protected override object GetRecordId(DocumentId id)
            {
                int intId;
                if (int.TryParse(id, out intId))
                    return (SysValue) intId;
                return null;
            }

            /// <summary>
            /// Update passes this list to OpenForUpdate, so for this collection the field list
            /// holds only the value column.
            /// </summary>
            protected override string[] GetUpdateableFields()
            {
                return new[] {"value"};
            }
        }
        #endregion
    }

    [MapTable(TableName)]
    internal sealed class SystemDataRecord
    {
        public const string TableName = "$sysdata";
        public const string IdIndexName = "ixkey";

        [Column.Int("key")]
        public int Key { get; private set; }

        [Column.Text("value")]
        public string Value;

        [Column.Text("comment")]
        public string Comment { get; private set; }


        [MapCtor("key,value,comment")]
        public SystemDataRecord(int key, string value, string comment)
        {
            Key = key;
            Value = value;
            Comment = comment;
        }

        /// <summary>
        /// Does nothing if the table already exists, so it can run on every start-up; the unique
        /// index keeps one row per key.
        /// </summary>
        public static void CreateTable(IConnection con)
        {
            using (var schema = con.OpenSchema(TableName))
            {
                if (!schema.IsNew)
                    return;

                schema.CreateColumn(new ColumnDefinition("key", ColumnType.Int32) {IsNotNull = true});
                schema.CreateColumn(new ColumnDefinition("value", ColumnType.Text) {IsNotNull = true});
                schema.CreateColumn(new ColumnDefinition("comment", ColumnType.Text));
                schema.CreateIndex(new IndexDefinition(IdIndexName, "key") {IsUnique = true});
            }
        }

        /// <summary>
        /// Seeds the maintenance-mode setting with "false"; it assumes the table created by
        /// CreateTable is empty.
        /// </summary>
        public static void FillTable(IConnection connection)
        {
            using (var c = connection.OpenForUpdate<SystemDataRecord>())
            {
                SystemDataRecord[]
                    fetched =
                        new[]
                        {
                            new SystemDataRecord((int) SysValue.Maintenance, "false", "Database is in maintenance mode")
                        };
                foreach (var row in fetched)
                    c.Insert(row);
            }
        }
    }

    [MapTable(TableName)]
    internal sealed class TempDocumentInfo
    {
        public const string TableName = "$tempdocumentinfo";

        [Column.Text("documentid")]
        public string DocumentId { get; set; }

        [Column.Int("documentversion")]
        public int DocumentVersion { get; set; }

        [Column.Datetime("expirationdate")]
        public DateTime ExpirationDate { get; set; }

        [MapCtor("documentid, documentversion, expirationdate")]
        public TempDocumentInfo(string documentId, int documentVersion, DateTime expirationDate)
        {
            DocumentId = documentId;
            DocumentVersion = documentVersion;
            ExpirationDate = expirationDate;
        }

        /// <summary>
        /// Like SystemDataRecord.CreateTable, it returns early for an existing table; this table
        /// gets no index.
        /// </summary>
        public static void CreateTable(IConnection con)
        {
            using (var schema = con.OpenSchema(TableName))
            {
                if (!schema.IsNew)
                    return;

                schema.CreateColumn(new ColumnDefinition("documentid", ColumnType.Text) {IsNotNull = true});
                schema.CreateColumn(new ColumnDefinition("documentversion", ColumnType.Int32));
                schema.CreateColumn(new ColumnDefinition("expirationdate", ColumnType.DateTime) {IsNotNull = true});
            }
        }
    }

    /// <summary>
    /// Generic base for system collections: subclasses say how to map TRec rows to T documents and
    /// how ids are formed. Every envelope it builds reports version 1 and has no content or ACL.
    /// </summary>
    internal abstract class SystemCollection<T, TRec> : IDocumentCollection<T>
    {
        private readonly DocumentSession _documentSession;
        private readonly IConnection _c;
        private readonly string _tableName;
        private readonly string _idIndexName;

        protected SystemCollection(DocumentSession documentSession, IConnection c, string collectionName, string tableName,
            string idIndexName)
        {
            if (documentSession == null)
                throw new ArgumentNullException("documentSession");
            _documentSession = documentSession;
            _c = c;
            _tableName = tableName;
            _idIndexName = idIndexName;
            Name = collectionName;
        }

        /// <summary>
        /// Uses the collection name as the permission object, so rights are granted on names such
        /// as "$roles" or "$sysdata".
        /// </summary>
        private bool Can(Operations operations)
        {
            return _documentSession.PermissionsResolver.Can(operations, Name, false);
        }

        protected abstract T MapRecord(TRec current);

        public string Name { get; private set; }

        public virtual int Count
        {
            // Enumerates every readable record to count them, and gives 0 when the session lacks
            // read permission.
            get { return Scan().Count(); }
        }

        /// <summary>
        /// An iterator: the permission check and cursor opening run on the first MoveNext, and the
        /// cursor is disposed when enumeration ends or the enumerator is disposed. Without read
        /// permission the result is empty rather than an error.
        /// </summary>
        public virtual IEnumerable<IDocumentEnvelope<T>> Scan()
        {
            if (!Can(Operations.Read))
                yield break;
            using (var c = _c.Open<TRec>(_tableName))
            {
                while (c.MoveNext())
                {
                    var value = MapRecord(c.Current);
                    var id = GetDocumentId(c.Current);
                    var envelope = CreateEnvelope(id, value, c.Bookmark);
                    yield return envelope;
                }
            }
        }

        public T this[DocumentId id]
        {
            // Gives default(T) when Get finds nothing or the caller cannot read.
            get { return Get(id).IfNotNull(e => e.Value); }
        }

        /// <summary>
        /// Only version null or 1 can match, because system records are never versioned; for
        /// example, Get(id, 2) gives null. A missing read permission also gives null rather than an
        /// exception. Without an id index it falls back to a linear scan comparing text ids.
        /// </summary>
        public virtual IDocumentEnvelope<T> Get(DocumentId id, int? version = null)
        {
            if (Can(Operations.Read))
            {
                if (version == null || version == 1)
                {
                    if (string.IsNullOrEmpty(_idIndexName))
                        return Scan().FirstOrDefault(envelope => envelope.Id == id);

                    using (var c = _c.Open<TRec>(_tableName))
                    {
                        using (var c2 = c.FilterEquals(_idIndexName, GetRecordId(id)))
                        {
                            if (c2.MoveNext())
                            {
                                var value = MapRecord(c2.Current);
                                return CreateEnvelope(id, value, c2.Bookmark);
                            }
                        }
                    }
                }
            }

            return null;
        }

        public Stream OpenContentRead(IDocumentEnvelope<T> doc)
        {
            throw new NotSupportedException("Not supported for system collections");
        }

        public void ChangeStatus(DocumentId id, DocumentStatus status)
        {
            throw new NotSupportedException("Not supported for system collections");
        }

        public IEnumerable<IDocumentEnvelope<T>> GetRevisions(DocumentId id)
        {
            // Yields exactly one item, the current record, since system records have a single
            // version.
            yield return Get(id);
        }

        /// <summary>
        /// The BeforeInsert trigger sees an envelope with DocumentId.Null because no row exists
        /// yet. After the insert the cursor moves to the new row, so the returned id and the
        /// AfterInsert envelope come from the row as stored, not from the input document.
        /// </summary>
        public DocumentId Add(T document, Action<Stream> writeContent, string comment, DocumentStatus status)
        {
            if (!Can(Operations.Insert))
                throw new AccessDeniedException();
            using (var c = _c.OpenForUpdate<TRec>(_tableName))
            {
                var args = new TriggerArgs(_documentSession, null,
                    CreateEnvelope(DocumentId.Null, document, Bookmark.Empty).AsUntyped(), DocumentStatus.Active,
                    DocumentStatus.Active);

                Triggers.FireTriggers(Name, TriggerKind.BeforeInsert, args);

                var r = MapDocument(document);
                var bookmark = c.Insert(r);
                c.Goto(bookmark);
                var id = GetDocumentId(c.Current);

                args = new TriggerArgs(_documentSession, null,
                    CreateEnvelope(id, MapRecord(c.Current), c.Bookmark).AsUntyped(), DocumentStatus.Active,
                    DocumentStatus.Active);

                Triggers.FireTriggers(Name, TriggerKind.AfterInsert, args);

                return id;
            }
        }

        /// <summary>
        /// The BeforeUpdate and AfterUpdate triggers share one args object: old envelope from the
        /// stored row, new envelope built from the given document with an empty bookmark.
        /// </summary>
        public virtual void Update(DocumentId id, T document, Action<Stream> writeContent, string comment, bool storeDiff)
        {
            if (!Can(Operations.Update))
                throw new AccessDeniedException();
            using (var c = _c.OpenForUpdate<TRec>(_tableName, GetUpdateableFields()))
            {
                var bookmark = LocateRecord(id, c);
                if (bookmark.IsEmpty)
                    throw new DocumentNotFoundException(_tableName, id);

                // LocateRecord may leave the cursor on a filtered view or past the match, so the
                // cursor is moved back to the found row before reading and writing it.
                c.Goto(bookmark);
                var oldDoc = CreateEnvelope(id, MapRecord(c.Current), c.Bookmark);
                var newDoc = CreateEnvelope(id, document, Bookmark.Empty);

                var args = new TriggerArgs(_documentSession, oldDoc.AsUntyped(), newDoc.AsUntyped(), DocumentStatus.Active,
                    DocumentStatus.Active);

                Triggers.FireTriggers(Name, TriggerKind.BeforeUpdate, args);

                var r = MapDocument(document);
                c.Update(r);

                Triggers.FireTriggers(Name, TriggerKind.AfterUpdate, args);
            }
        }

        /// <summary>
        /// The row is read into an envelope before deletion so that both the BeforeDelete and
        /// AfterDelete triggers can see the removed document.
        /// </summary>
        public virtual void Remove(DocumentId id)
        {
            if (!Can(Operations.Delete))
                throw new AccessDeniedException();
            using (var c = _c.OpenForUpdate<TRec>(_tableName))
            {
                var bookmark = LocateRecord(id, c);
                if (bookmark.IsEmpty)
                    throw new DocumentNotFoundException(_tableName, id);

                c.Goto(bookmark);
                var doc = CreateEnvelope(id, MapRecord(c.Current), c.Bookmark);

                var args = new TriggerArgs(_documentSession, doc.AsUntyped(), null, DocumentStatus.Active,
                    DocumentStatus.Active);
                Triggers.FireTriggers(Name, TriggerKind.BeforeDelete, args);

                c.Delete();

                Triggers.FireTriggers(Name, TriggerKind.AfterDelete, args);
            }
        }

        /// <summary>
        /// Returns the bookmark of the record with the given id, or Bookmark.Empty if none, which
        /// callers turn into DocumentNotFoundException. With an id index it filters on the parsed
        /// key; otherwise it walks the cursor and compares text ids one by one.
        /// </summary>
        private Bookmark LocateRecord(DocumentId id, ICursor<TRec, TRec> cursor)
        {
            if (!string.IsNullOrEmpty(_idIndexName))
            {
                using (var c = cursor.FilterEquals(_idIndexName, GetRecordId(id)))
                {
                    if (c.MoveNext())
                        return c.Bookmark;
                }
            }
            else
            {
                while (cursor.MoveNext())
                {
                    DocumentId d = GetDocumentId(cursor.Current);
                    if (d == id)
                        return cursor.Bookmark;
                }
            }
            return Bookmark.Empty;
        }

        /// <summary>
        /// A null selector returns every readable document. Otherwise each envelope is turned into
        /// JSON and tested by the filter built from the selector; a null filter also matches all.
        /// </summary>
        public IDocumentEnvelope<T>[] Find(JObject selector = null)
        {
            if (selector == null)
                return Scan().ToArray();

            var filter = QueryImpl.BuildFilter(_documentSession, typeof(T), selector);
            var enumerable = filter == null
                ? Scan()
                : Scan().Where(record => filter(ToJsonDoc(record)));

            return enumerable.ToArray();
        }

        public IEnumerable<AccessControlEntry> RetrieveAcl(DocumentId id)
        {
            throw new AccessDeniedException("System collection has no ACL.");
        }

        public void ReplaceAcl(DocumentId id, IEnumerable<AccessControlEntry> newAcl)
        {
            throw new AccessDeniedException("System collection has no ACL.");
        }

        /// <summary>
        /// Find returns an array, so the scan's cursor is closed before any deletion starts. Each
        /// match is removed by id with its own delete-permission check, and the result is the
        /// number matched. A null selector removes every readable document.
        /// </summary>
        public int Remove(JObject selector)
        {
            var docs = Find(selector);
            foreach (var d in docs)
                Remove(d.Id);
            return docs.Length;
        }

        /// <summary>
        /// Adds _id and _version beside the document's own fields so that selectors can match on
        /// them; _version is always 1 here.
        /// </summary>
        private static JObject ToJsonDoc(IDocumentEnvelope<T> d)
        {
            var j = JObject.FromObject(d.Value);
            j["_id"] = JToken.FromObject(d.Id);
            j["_version"] = JToken.FromObject(d.Version);
            return j;
        }

        /// <summary>
        /// Wraps a system value in a fixed stand-alone record: version 1, empty content, today's
        /// date and "system" as author.
        /// </summary>
        private static IDocumentEnvelope<T> CreateEnvelope(DocumentId id, T value, Bookmark bookmark)
        {
            var docRec = new DocumentRecord(id, 1, new byte[0], new byte[0], new int[0], DateTime.Today,
                DateTime.Today, "system", "system", "system record", new int[0], 0L);
            return DocumentEnvelope.Create(docRec, value, bookmark, Operations.None, null);
        }

        private DocumentEngineTriggers Triggers
        {
            get { return _documentSession.Engine.Triggers; }
        }

        protected abstract TRec MapDocument(T doc);
        protected abstract string GetDocumentId(TRec arg);
        protected abstract object GetRecordId(DocumentId id);

        /// <summary>
        /// Default empty field list; SysDataCollection overrides it.
        /// </summary>
        protected virtual string[] GetUpdateableFields()
        {
            return new string[0];
        }
    }
}
