/*
 * Acts as a unit of work over one connection. The constructor opens a transaction straight away,
 * and ApplyChanges commits it and opens a new one, so the session always holds an open
 * transaction; Dispose rolls back whatever was not applied and then calls the owner's callback.
 * Collections are cached per session, by type or by case-insensitive name, except for Role and
 * SystemData, which get their own collection classes. Access checks combine UserContext (admin
 * flag, role ids) with a PermissionsResolver that is created on first use. Impersonation builds a
 * child session on the same connection with a no-op transaction.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using CaltaBex.Common;
using CaltaBex.Esent;
using CaltaBex.Documents.SystemCollection;

namespace CaltaBex.Documents
{
    internal class DocumentSession : IDocumentSession, IDisposable
    {
        private ITransaction _tran;

        // Dictionary of collections per type retrieved from this session (not shared across sessions)
        private readonly ConcurrentDictionary<Type, object> _typedCollections =
            new ConcurrentDictionary<Type, object>();

        // Dictionary of collections per json type retrieved from this session (not shared across sessions)
        private readonly ConcurrentDictionary<string, IDocumentCollection<JObject>> _collections =
            new ConcurrentDictionary<string, IDocumentCollection<JObject>>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Built last in the constructor, because building it queries role records through
        /// Connection inside the new transaction.
        /// </summary>
        public readonly UserContext UserContext;
        private PermissionsResolver _permissionsResolver;
        private readonly DocumentEngine _store;
        private readonly IUser _user;
        private readonly IUser _author;
        private readonly Action<DocumentSession> _disposeThis;
        private readonly IConnection _connection;

        // Callback to start a transaction
        private readonly Func<IConnection, ITransaction> _beginTran;

        internal DocumentSession(DocumentEngine store, IUser user, IConnection connection, Action<DocumentSession> onDispose)
            : this(store, user, user, connection, onDispose, c => c.BeginTransaction())
        {
        }

        private DocumentSession(DocumentEngine store, IUser user, IUser author, IConnection connection, Action<DocumentSession> disposeThis, Func<IConnection, ITransaction> beginTran)
        {
            if (store == null)
                throw new ArgumentNullException("store");
            if (user == null)
                throw new ArgumentNullException("user");
            // Must be set before the transaction starts, because the Connection property passed to
            // the callback reads this field.
            _connection = connection;
            _beginTran = beginTran;
            _tran = _beginTran(Connection);
            _store = store;
            _user = user;
            // For a normal session the author is the user; an impersonated session gets the
            // original session's user here.
            _author = author ?? user;
            _disposeThis = disposeThis;
            UserContext = new UserContext(this, user);
        }

        internal DocumentEngine Engine
        {
            get { return _store; }
        }

        internal IConnection Connection
        {
            get { return _connection; }
        }

        /// <summary>
        /// Generates a new Id for the given table
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        internal string GenerateId(string tableName)
        {
            // The table name is not used: ids come from ObjectId.GenerateNewId rather than from
            // the table's contents.
            string maxId = ObjectId.GenerateNewId().ToString();

            return maxId;
        }

        public string[] GetCollections()
        {
            return Engine.GetCollections();
        }

        public IDocumentCollection<T> GetCollection<T>()
        {
            // Role and SystemData skip the cache and get a new wrapper over the connection on each
            // call.
            if (typeof(T) == typeof(Role))
                return (IDocumentCollection<T>) (object) new Roles(this, Connection);
            if (typeof(T) == typeof(SystemData))
                return (IDocumentCollection<T>) (object) new SysDataCollection(this, Connection);

            string name = Conventions.GetCollectionName<T>();
            Type type = typeof(T);

            object col;
            // One DocumentCollection per T is kept, so repeated calls within the session return
            // the same instance.
            if (!_typedCollections.TryGetValue(type, out col))
            {
                col = new DocumentCollection<T>(this, name);
                _typedCollections[type] = col;
            }

            return (IDocumentCollection<T>)col;
        }

        public IDocumentCollection<JObject> GetCollection(string name)
        {
            if (name == null) throw new ArgumentNullException("name");
            // The name must be known to the engine as a document type; otherwise
            // NotSupportedException is thrown.
            Type docType = _store.GetDocumentType(name);
            if (docType == null)
                throw new NotSupportedException(string.Format("Unsupported collection {0}. No document type.", name));

            // System types go through their typed collections and are wrapped to expose JObject
            // documents.
            if (docType == typeof(Role))
                return GetCollection<Role>().Wrap();
            if (docType == typeof(SystemData))
                return GetCollection<SystemData>().Wrap();

            IDocumentCollection<JObject> col;
            // The dictionary ignores case, so "Docs" and "docs" share one cached collection.
            if (_collections.TryGetValue(name, out col))
                return col;

            return _collections[name] = new DocumentCollection<JObject>(this, name);
        }

        public void ApplyChanges()
        {
            // If the commit throws, _tran still refers to the old transaction and no new one is
            // started.
            _tran.Commit(CommitOptions.Fast);
            _tran.Dispose();
            _tran = _beginTran(Connection);
        }

        public IUser GetCurrentUser()
        {
            return _user;
        }

        public Type GetDocumentType(string collectionName)
        {
            return Engine.GetDocumentType(collectionName);
        }

        public Stream OpenAttachmentRead(int id)
        {
            using (var cursor = _connection.Open<AttachmentRecord>("attachments"))
            using (ICursor<AttachmentRecord, AttachmentRecord> filtered = cursor.FilterEquals("ixid", id))
            {
                // Looks the attachment up by the "ixid" index; if no row matches,
                // CaltaBexException is thrown.
                if (!filtered.MoveNext())
                    throw new CaltaBexException("Requested attachment was not found");

                return filtered.OpenStream("data");
            }
        }

        public void Dispose()
        {
            // Rolls back without checking, so anything not committed through ApplyChanges is
            // discarded.
            _tran.Rollback();
            _tran.Dispose();
            _disposeThis(this);
        }

        /// <summary>
        /// For impersonated sessions the author is the user of the original session
        /// </summary>
        internal IUser Author
        {
            get { return _author; }
        }


        internal PermissionsResolver PermissionsResolver
        {
            get { return _permissionsResolver ?? (_permissionsResolver = new PermissionsResolver(this)); }
        }

        internal void Deny(DocumentRecord doc, Operations operation)
        {
            // Administrators bypass the ACL; everyone else must pass Acl.Check for the record with
            // their role ids.
            if (!UserContext.IsAdmin && !Acl.Check(doc, UserContext.RoleIds, operation))
                throw new AccessDeniedException();
        }

        public void DenyInsert(string collectionName)
        {
            if (!PermissionsResolver.Can(Operations.Write, collectionName, true))
                throw new AccessDeniedException();
        }

        public IDocumentSession Impersonate(IUser user)
        {
            return new ImpersonateSession(this, user);
        }

        protected static bool IsSystemCollection(string collection)
        {
            // The set is rebuilt on each call from the collection names of Role and SystemData.
            var systemCollections = new HashSet<string>
                                    {
                                        Conventions.GetCollectionName<Role>(),
                                        Conventions.GetCollectionName<SystemData>()
                                    };
            return systemCollections.Contains(collection);
        }

        private class ImpersonateSession : DocumentSession
        {
            /// <summary>
            /// The original user becomes the author, the dispose callback does nothing, and a
            /// DummyTransaction stands in for the transaction, so commit and rollback are left to
            /// the parent's transaction.
            /// </summary>
            public ImpersonateSession(DocumentSession baseSession, IUser user)
                : base(
                    baseSession._store, user, baseSession._user, baseSession.Connection, _ => { },
                    _ => new DummyTransaction())
            {
            }
        }

        /// <summary>
        /// Every member is a no-op.
        /// </summary>
        private class DummyTransaction : ITransaction
        {
            public void Dispose()
            {
            }

            public void Commit()
            {
            }

            public void Commit(CommitOptions options)
            {
            }

            public void Rollback()
            {
            }
        }
    }
}
