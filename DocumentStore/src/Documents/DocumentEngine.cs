/*
 * Owns the ESENT database instance and hands out document sessions over it. Construction registers
 * the built-in Role and SystemData collections and their guard triggers. It then either creates a
 * fresh database with the role, attachment, system data and status tables, or, for an existing
 * file, only creates the status table. Every session opened for a user first makes sure that user
 * has its own role record. A DocumentsStatus helper and, when the expiration period is positive,
 * an expiration daemon open their own connections through the engine, so Dispose stops them before
 * closing the instance.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using CaltaBex.Common;
using CaltaBex.Esent;
using Microsoft.Isam.Esent.Interop;
using Newtonsoft.Json.Linq;

namespace CaltaBex.Documents
{
    internal sealed class DocumentEngine : IDocumentEngine
    {
        public ExportHandler ExportHandler { get { return _exportHandler; } }
        internal void FireExport(ExportHandlerKind kind, ExportHandlerArgs args) { _exportHandler.Fire(kind, args); }
        private readonly ExportHandler _exportHandler = new ExportHandler();


        public DocumentEngineImportHandlers ImportHandlers { get { return _importHandlers; } }
        internal void FireImport(HandlerKind kind, ImportHandlerArgs args) { _importHandlers.FireImport(kind, args); }
        private readonly DocumentEngineImportHandlers _importHandlers = new DocumentEngineImportHandlers();

        private readonly EsentInstance _instance;
        private readonly TemporaryStorageExpirationDaemon _expirationDaemon;
        private readonly DocumentsStatus _documentsStatus;

        public DocumentsStatus DocumentsStatus { get { return _documentsStatus; } }
        private readonly ConcurrentDictionary<string, Type> _documentTypes = new ConcurrentDictionary<string, Type>();

        /// <summary>
        /// overwriteExisting forces a new database even when the file exists; a
        /// temporaryExpirationPeriod of zero or less means no expiration daemon is started.
        /// </summary>
        public DocumentEngine(bool overwriteExisting, FileInfo databaseFile, int temporaryExpirationPeriod)
        {
            // Types and triggers are registered before the instance is built, so they are in place
            // before any session can be opened.
            AddDocumentType(typeof(Role));
            AddDocumentType(typeof(SystemData));

            AddTriggers();

            _instance = InstanceBuilder.NewWithDefaults(databaseFile).Build();

            if (overwriteExisting || !databaseFile.Exists)
                InitDatabase();
            else
                CreateCollections();

            _documentsStatus = new DocumentsStatus(this);
            if (temporaryExpirationPeriod > 0)
                _expirationDaemon = new TemporaryStorageExpirationDaemon(this, temporaryExpirationPeriod);
        }

        private void InitDatabase()
        {
            // OverwriteExisting mode replaces any file at that path; tables and seed rows are
            // created inside one transaction that commits only after every step has run.
            using (var connection = _instance.Create(DatabaseCreationMode.OverwriteExisting))
            using (var tx = connection.BeginTransaction())
            {
                RoleRecord.CreateTable(connection);
                AttachmentRecord.CreateTable(connection);
                SystemDataRecord.CreateTable(connection);
                DocumentStatusRecord.CreateTable(connection);

                SystemCollection.Roles.CreatePredefinedRoles(connection);
                SystemDataRecord.FillTable(connection);

                tx.Commit();
            }
        }

        private void CreateCollections()
        {
            // For an existing database only the document status table is created here; the other
            // tables are not touched.
            using (var connection = _instance.OpenConnection())
            using (var tx = connection.BeginTransaction())
            {
                DocumentStatusRecord.CreateTable(connection);
                tx.Commit();
            }
        }

        internal IConnection OpenConnection()
        {
            return _instance.OpenConnection();
        }

        /// <summary>
        /// Every user-bound connection runs EnsureUserRole before it is handed out.
        /// </summary>
        private IConnection OpenConnection(IUser user)
        {
            var connection = OpenConnection();
            EnsureUserRole(connection, user);
            return connection;
        }

        public T OpenSession<T>(IUser user) where T : IDocumentSession
        {
            // IRootSession is matched exactly; any other T gets a plain DocumentSession cast to T.
            if (typeof(T) == typeof(IRootSession))
                return (T) (object) new RootSession(this, user, OpenConnection(user));

            return (T) (object) OpenSession(user);
        }

        public IDocumentSession OpenSession(IUser user)
        {
            var connection = OpenConnection(user);
            // The session receives a callback that disposes this connection, which ties the
            // connection's lifetime to the session.
            return new DocumentSession(this, user, connection, delegate { connection.Dispose(); });
        }

        public Type GetDocumentType(string collectionName)
        {
            Type type;
            // Returns null rather than throwing for a collection name that was never registered.
            return _documentTypes.TryGetValue(collectionName, out type)
                ? type
                : null;
        }

        public string[] GetCollections()
        {
            // Keys are sorted with the default string comparer, so the order does not depend on
            // the dictionary's internal order.
            return _documentTypes.Keys.OrderBy(s => s).ToArray();
        }

        public void Import(Stream input)
        {
            // Imports run under Users.LocalAdmin in a session that is disposed, together with its
            // connection, when the import ends.
            using(var session = OpenSession<DocumentSession>(Users.LocalAdmin))
                new ImportImpl(session).Import(input, null);
        }

        public void Dispose()
        {
            // The daemon and status helper use connections from the instance, so they are stopped
            // first and the instance is disposed last.
            if (_expirationDaemon != null)
                _expirationDaemon.Dispose();
            _documentsStatus.Dispose();
            _instance.Dispose();
        }

        private static void EnsureUserRole(IConnection connection, IUser user)
        {
            var userRoleName = user.UserRole();

            // Fast path: if a user role with the current name already exists, no transaction is
            // needed.
            if (connection.FindUserRole(userRoleName) != null)
                return;

            // Write conflicts and concurrency exceptions are swallowed, so losing a race with
            // another connection writing the same role does not stop the connection from being
            // returned.
            try
            {
                using (var tx = connection.BeginTransaction())
                {
                    // A role named with Role.UserRolePrefix plus the bare user name is renamed to
                    // the current name and keeps its Id, instead of a second role being created.
                    var logOnOld = connection.FindUserRole(Role.UserRolePrefix + user.Name);
                    if (logOnOld != null)
                        connection.UpdateRoleName(logOnOld.Id, userRoleName);
                    else
                        connection.CreateUserRole(userRoleName);

                    tx.Commit();
                }
            }
            catch (EsentWriteConflictException)
            {
            }
            catch (ConcurrencyException)
            {
            }
        }

        public DocumentEngineTriggers Triggers { get { return _triggers; } }

        private readonly DocumentEngineTriggers _triggers = new DocumentEngineTriggers();

        private void AddTriggers()
        {
            // The role named "Administrator" may not be updated at all. Other reserved roles may
            // be updated but not renamed, and names are compared ordinally, so changing only the
            // letter case also counts as a rename.
            Triggers.BeforeUpdate<Role>(args =>
            {
                var oldRole = args.Old.Value.ToObject<Role>();
                if (oldRole.Name == "Administrator")
                    throw Errors.SystemRecord("roles");

                if (PredefinedRoleIds.IsReserved(oldRole.Name) &&
                    !args.New.Value.ToObject<Role>().Name.Equals(oldRole.Name, StringComparison.Ordinal))
                    throw Errors.SystemRecord("roles");
            });

            // Reserved roles can never be deleted.
            Triggers.BeforeDelete<Role>(args =>
            {
                if (PredefinedRoleIds.IsReserved(args.Old.Value.ToObject<Role>().Name))
                    throw Errors.SystemRecord("roles");
            });

            Triggers.BeforeAnyChange<SystemData>(args =>
            {
                // SystemData changes need an admin session, and any change whose new envelope is
                // null is rejected, even for admins.
                if (!args.Session.IsAdmin() || args.New == null)
                    throw Errors.SystemRecord("sysdata");
            });
        }

        public void AddDocumentType(Type t)
        {
            // TryAdd keeps the first type registered for a collection name and silently ignores
            // later ones, so a type that maps to an existing name does not replace it.
            _documentTypes.TryAdd(Conventions.GetCollectionName(t), t);
        }
    }
}
