/*
 * Holds one user's unit of work over a database connection. The constructor opens a transaction,
 * ApplyChanges commits it and opens the next one, and Dispose rolls back whatever was not applied
 * before calling the owner's callback. Collections are created on demand and cached per session:
 * typed ones by CLR type, JSON ones by name. Permission checks use the UserContext built for the
 * session's user. Impersonate returns a child session that shares the connection but whose
 * transaction calls do nothing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CaltaBex.Common;
using CaltaBex.Esent;
using Newtonsoft.Json.Linq;

namespace CaltaBex.Documents
{
    internal class DocumentSession : IDocumentSession
    {
        /// <summary>
        /// Cache of typed collections keyed by document type; Role and SystemData never enter it.
        /// </summary>
        private readonly ConcurrentDictionary<Type, object> _typedCollections = new ConcurrentDictionary<Type, object>();
        /// <summary>
        /// JSON collections keyed by name ignoring case, so "Docs" and "docs" return the same
        /// instance.
        /// </summary>
        private readonly ConcurrentDictionary<string, IDocumentCollection<JObject>> _collections = new ConcurrentDictionary<string, IDocumentCollection<JObject>>(StringComparer.InvariantCultureIgnoreCase);
        private ITransaction _tran;
        public readonly UserContext UserContext;
        private PermissionsResolver _permissionsResolver;
        private readonly DocumentEngine _store;
        private readonly IUser _user;
        private readonly IUser _author;
        /// <summary>
        /// Called by Dispose after the rollback, so the owner can drop this session.
        /// </summary>
        private readonly Action<DocumentSession> _disposeThis;
        private readonly IConnection _connection;
        /// <summary>
        /// Starts each transaction: ordinary sessions call BeginTransaction, while impersonated
        /// ones get a DummyTransaction.
        /// </summary>
        private readonly Func<IConnection, ITransaction> _beginTran;

        internal DocumentSession(DocumentEngine store, IUser user, IConnection connection, Action<DocumentSession> onDispose) :
            this(store, user, user, connection, onDispose, c => c.BeginTransaction())
        {
        }

        private DocumentSession(DocumentEngine store, IUser user, IUser author,
            IConnection connection, Action<DocumentSession> disposeThis, Func<IConnection, ITransaction> beginTran)
        {
            if (store == null)
                throw new ArgumentNullException(nameof(store));

            if (user == null)
                throw new ArgumentNullException(nameof(user));

            this._connection = connection;
            this._beginTran = beginTran;
            // The first transaction starts here, before the remaining fields are set, so the
            // session holds an open transaction from construction until Dispose.
            this._tran = this._beginTran(this.Connection);

            this._store = store;
            this._user = user;
            this._author = author ?? user;
            this._disposeThis = disposeThis;

            UserContext = new UserContext(this, user);
        }

        internal DocumentEngine Engine { get { return _store; } }

        internal IConnection Connection { get { return _connection; } }

        internal string GenerateId(string tableName)
        {
            return ObjectId.GenerateNewId().ToString();
        }

        public string[] GetCollections()
        {
            return Engine.GetCollections();
        }

        public IDocumentCollection<T> GetCollection<T>()
        {
            object col;

            // Role and SystemData collections are built anew on every call and bypass the cache.
            if (typeof(T) == typeof(Role))
            {
                col = new SystemCollection.Roles(this, Connection);
                return (IDocumentCollection<T>)col;
            }

            if (typeof(T) == typeof(SystemData))
            {
                col = new SystemCollection.SysDataCollection(this, Connection);
                return (IDocumentCollection<T>)col;
            }

            string name = Conventions.GetCollectionName<T>();
            Type type = typeof(T);

            // Other types get one DocumentCollection per session, named by Conventions and reused
            // on later calls.
            if (!_typedCollections.TryGetValue(type, out col))
            {
                col = new DocumentCollection<T>(this, name);
                _typedCollections[type] = col;
            }

            return (IDocumentCollection<T>)col;
        }

        public IDocumentCollection<JObject> GetCollection(string name)
        {
            if (name == null)
                throw new ArgumentNullException(nameof(name));

            // The engine decides the document type; a name without one fails with
            // NotSupportedException.
            var type = _store.GetDocumentType(name);
            if (type == null)
                throw new NotSupportedException($"Unsupported collection {name}. No document type.");

            if (type == typeof(Role))
                return JObjectDocumentCollection.Wrap<Role>(GetCollection<Role>());

            if (type == typeof(SystemData))
                return JObjectDocumentCollection.Wrap<SystemData>(GetCollection<SystemData>());

            IDocumentCollection<JObject> c;

            if (_collections.TryGetValue(name, out c))
                return c;

            IDocumentCollection<JObject> y = _collections[name] = new DocumentCollection<JObject>(this, name);
            
            return y;
        }

        public void ApplyChanges()
        {
            // After the commit a fresh transaction is opened, so later work lands in a new
            // transaction that Dispose can still roll back.
            _tran.Commit(CommitOptions.Fast);

            _tran.Dispose();
            _tran = _beginTran(Connection);
        }

        public IUser GetCurrentUser()
        {
            return _user;
        }

        public Stream OpenAttachmentRead(int id)
        {
            // Finds the attachment through the id index and returns the "data" column stream of
            // the first match; no match throws CaltaBexException.
            using (var cur = Connection.Open<AttachmentRecord>(AttachmentRecord.TableName))
            using (var curr = cur.FilterEquals(AttachmentRecord.IdIndexName, id))
            {
                if (curr.MoveNext())
                    return curr.OpenStream("data");
                else
                    throw new CaltaBexException("Requested attachment was not found");
            }
        }

        public void Dispose()
        {
            // Anything not committed through ApplyChanges is discarded here, before the owner is
            // notified.
            _tran.Rollback();
            _tran.Dispose();

            _disposeThis(this);
        }

        public Type GetDocumentType(string collectionName)
        {
            return Engine.GetDocumentType(collectionName);
        }

        internal IUser Author { get { return this._author; } }

        internal PermissionsResolver PermissionsResolver
        {
            get { return _permissionsResolver ?? (_permissionsResolver = new PermissionsResolver(this)); }
        }

        internal void Deny(DocumentRecord doc, Operations operation)
        {
            // Admins always pass; other users need an ACL entry on the document for one of their
            // role ids allowing the operation, otherwise AccessDeniedException is thrown.
            if (!UserContext.IsAdmin && !Acl.Check(doc, UserContext.RoleIds, operation))
                throw new AccessDeniedException();
        }

        public void DenyInsert(string collectionName)
        {
            if (!PermissionsResolver.Can(Operations.Insert, collectionName, true))
                throw new AccessDeniedException();
        }
        public IDocumentSession Impersonate(IUser user)
        {
            // The new session acts as the given user and keeps this session's user as its author.
            return new ImpersonateSession(this, user);
        }

        protected static bool IsSystemCollection(string collection)
        {
            // Builds the set on each call and compares case-sensitively, unlike the
            // case-insensitive _collections lookup.
            return new HashSet<string>(
                    new[] {
                        Conventions.GetCollectionName<Role>(),
                        Conventions.GetCollectionName<SystemData>() }
                ).Contains(collection);

        }

        private class ImpersonateSession : DocumentSession
        {
            /// <summary>
            /// Shares the connection; the no-op dispose callback and DummyTransaction mean that
            /// committing, rolling back or disposing this session leaves the base session's
            /// transaction and owner untouched.
            /// </summary>
            public ImpersonateSession(DocumentSession baseSession, IUser user)
                : base(baseSession._store, user, baseSession._user, baseSession.Connection, _ => { }, _ => new DummyTransaction())
            { }
        }

        /// <summary>
        /// Every member does nothing, so an impersonated session has no transaction of its own.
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
