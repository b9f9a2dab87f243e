/*
 * Runs the Esent-backed document store. The constructor registers the built-in document types and
 * the role and system-data triggers, then builds the Esent instance and either creates a fresh
 * database or adds the status table to an existing file. Each session gets a connection whose user
 * role has already been ensured. The type map, export and import handlers and triggers are shared
 * by every session of the engine.
 */
using CaltaBex.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using CaltaBex.Esent;
using System.IO;

namespace CaltaBex.Documents {
    /// <summary>
    /// The only implementation of document storage backed by Esent.
    /// </summary>
    internal sealed class DocumentEngine : IDocumentEngine {
        readonly EsentInstance _instance;
        /// <summary>
        /// Null when the constructor's expiration period is zero or negative, which is why Dispose
        /// checks it.
        /// </summary>
        readonly TemporaryStorageExpirationDaemon _expirationDaemon;
        readonly DocumentsStatus _documentsStatus;

        public DocumentsStatus DocumentsStatus {
            get { return _documentsStatus; }
        }

        public void AddDocumentType(Type t) {
            // TryAdd keeps the first type registered under a collection name; a later type mapping
            // to the same name is silently ignored.
            _documentTypes.TryAdd(Conventions.GetCollectionName(t), t);
        }

        readonly ConcurrentDictionary<string, Type> _documentTypes = new ConcurrentDictionary<string, Type>();
        readonly ExportHandler _exportHandler = new ExportHandler();
        readonly DocumentEngineImportHandlers _importHandlers = new DocumentEngineImportHandlers();
        readonly DocumentEngineTriggers _triggers = new DocumentEngineTriggers();

        public DocumentEngine(bool overwriteExisting, FileInfo databaseFile, int temporaryExpirationPeriod) {
            AddDocumentType(typeof(Role));
            AddDocumentType(typeof(SystemData));

            AddTriggers();

            _instance = InstanceBuilder.NewWithDefaults(databaseFile).Build();
            // A missing file or an overwrite request builds every table and the predefined roles
            // from scratch; otherwise only the status table is created.
            if (overwriteExisting || !databaseFile.Exists) {
                InitDatabase();
            } else {
                CreateCollections();
            }

            // Created after the tables exist and _instance is set, since it is handed this engine.
            _documentsStatus = new DocumentsStatus(this);

            if (temporaryExpirationPeriod > 0) {
                _expirationDaemon = new TemporaryStorageExpirationDaemon(this, temporaryExpirationPeriod);
            }
        }

        void InitDatabase() {
            // The creation mode overwrites any existing file; tables, predefined roles and system
            // data are committed together in one transaction.
            using (IConnection con = _instance.Create(DatabaseCreationMode.OverwriteExisting)) {
                using (ITransaction t = con.BeginTransaction()) {
                    RoleRecord.CreateTable(con);
                    AttachmentRecord.CreateTable(con);
                    SystemDataRecord.CreateTable(con);
                    DocumentStatusRecord.CreateTable(con);

                    SystemCollection.Roles.CreatePredefinedRoles(con);
                    SystemDataRecord.FillTable(con);
                    t.Commit();
                }
            }
        }

        void CreateCollections() {
            using (var con = _instance.OpenConnection()) {
                using (ITransaction t = con.BeginTransaction()) {
                    // Only the status table is created here; the other tables must already exist
                    // in the file.
                    DocumentStatusRecord.CreateTable(con);
                    t.Commit();
                }
            }
        }

        internal IConnection OpenConnection() {
            return _instance.OpenConnection();
        }

        private IConnection OpenConnection(IUser user) {
            var con = OpenConnection();
            // Each connection opened for a user first makes sure that user's role row exists.
            EnsureUserRole(con, user);
            return con;
        }

        /// <summary>
        /// Opens a session for a specified provider.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="user"></param>
        /// <returns></returns>
        public T OpenSession<T>(IUser user) where T: IDocumentSession {
            if (typeof(T) == typeof(IRootSession)) {
                // Requesting IRootSession yields a RootSession; any other type parameter gets a
                // plain DocumentSession cast to T.
                return (T)(object)new RootSession(this, user, OpenConnection(user));
            }
            return (T)(object)OpenSession(user);
        }

        public IDocumentSession OpenSession(IUser user) {
            IConnection connection = OpenConnection(user);
            // The session is given a callback that disposes this connection, handing it ownership
            // of the connection.
            return new DocumentSession(this, user, connection, _ => connection.Dispose());
        }

        public Type GetDocumentType(string collectionName) {
            Type result;
            if (!_documentTypes.TryGetValue(collectionName, out result)) {
                return null;
            }
            return result;
        }

        public string[] GetCollections() {
            return
                (from s in _documentTypes.Keys
                    orderby s
                    select s).ToArray();
        }

        public void Import(Stream input) {
            // Imports run as the local administrator, and the session is disposed whether the
            // import finishes or throws.
            using (DocumentSession session = OpenSession<DocumentSession>(Users.LocalAdmin)) {
                new ImportImpl(session).Import(input, null);
            }
        }

        public void Dispose() {
            // The daemon goes first and the Esent instance last, after the objects that were given
            // this engine.
            if (_expirationDaemon != null) {
                _expirationDaemon.Dispose();
            }
            _documentsStatus.Dispose();
            _instance.Dispose();
        }

        private static void EnsureUserRole(IConnection connection, IUser user) {
            // The role is looked up by the user's current role name, and a transaction starts only
            // when that role is missing.
            string roleName = user.UserRole();
            bool hasUserRole = RoleRecordHelpers.FindUserRole(connection, roleName) != null;
            if (!hasUserRole) {
                try {
                    // A write conflict or concurrency exception from another transaction touching
                    // the same role is swallowed, so the connection is still returned.
                    using (ITransaction t = connection.BeginTransaction()) {
                        // A role named by the prefix plus the user name is renamed to the current
                        // role name instead of a second role being created.
                        RoleRecord role = RoleRecordHelpers.FindUserRole(connection, Role.UserRolePrefix + user.Name);
                        if (role != null) {
                            RoleRecordHelpers.UpdateRoleName(connection, role.Id, roleName);
                        } else {
                            RoleRecordHelpers.CreateUserRole(connection, roleName);
                        }
                        t.Commit();
                    }
                } catch (Microsoft.Isam.Esent.Interop.EsentWriteConflictException) {
                    // concurrency failure; ignore.
                } catch (CaltaBex.Common.ConcurrencyException) {
                    // concurrency failure; ignore.
                }
            }
        }

        /// <summary>
        /// 'Hooks' for exported data which would become part of
        /// a database file.
        /// </summary>
        public ExportHandler ExportHandler {
            get { return _exportHandler; }
        }

        internal void FireExport(ExportHandlerKind kind, ExportHandlerArgs args) {
            _exportHandler.Fire(kind, args);
        }

        /// <summary>
        /// 'Hooks' for data which is being imported into
        /// the database engine.
        /// </summary>
        public DocumentEngineImportHandlers ImportHandlers {
            get { return _importHandlers; }
        }

        internal void FireImport(HandlerKind kind, ImportHandlerArgs args) {
            _importHandlers.FireImport(kind, args);
        }

        public DocumentEngineTriggers Triggers {
            get { return _triggers; }
        }

        void AddTriggers() {
            // The Administrator role can never be updated; other reserved roles may change but not
            // be renamed, and the ordinal comparison treats a change of letter case as a rename.
            Triggers.BeforeUpdate<Role>(args => {
                var oldValue = ((Newtonsoft.Json.Linq.JToken) args.Old.Value).ToObject<Role>();
                if (oldValue.Name == "Administrator") {
                    throw Errors.SystemRecord("roles");
                }
                if (PredefinedRoleIds.IsReserved(oldValue.Name)) {
                    Role role = ((Newtonsoft.Json.Linq.JToken)args.New.Value).ToObject<Role>();
                    if (!role.Name.Equals(oldValue.Name, StringComparison.Ordinal)) {
                        throw Errors.SystemRecord("roles");
                    }
                }
            });

            Triggers.BeforeDelete<Role>(args => {
                var role = ((Newtonsoft.Json.Linq.JToken) args.Old.Value).ToObject<Role>();
                // Reserved roles cannot be deleted.
                if (PredefinedRoleIds.IsReserved(role.Name)) {
                    throw Errors.SystemRecord("roles");
                }
            });

            Triggers.BeforeAnyChange<SystemData>(args => {
                // System data changes need an administrator session, and a change with no new
                // value is refused for everyone.
                if (!args.Session.IsAdmin() || args.New == null) {
                    throw Errors.SystemRecord("sysdata");
                }
            });
        }
    }
}
