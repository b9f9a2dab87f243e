/*
 * Sets up an ESENT instance for one database file and opens sessions against it. InstanceBuilder
 * records system parameters as deferred actions. Build then creates the instance, applies those
 * actions in the order they were added, points its system, log and temp directories next to the
 * database file and initializes it. The resulting EsentInstance opens or creates the database on a
 * new session for each call and terminates the instance when disposed.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.Isam.Esent.Interop;
using Microsoft.Isam.Esent.Interop.Windows7;

namespace CaltaBex.Esent {
    sealed class InstanceBuilder {
        readonly IList<Action<Instance>> _initInstanceActions =  new List<Action<Instance>>();

        public InstanceBuilder(FileInfo databaseFile) {
            DatabaseFile = databaseFile;
            // By default the display name is the bare file name and the instance name is the full
            // path.
            DisplayName = databaseFile.Name;
            InstanceName = databaseFile.FullName;
        }

        public FileInfo DatabaseFile { get; set; }
        public string DisplayName { get; set; }
        public string InstanceName { get; set; }

        public static InstanceBuilder NewWithDefaults(FileInfo databaseFile) {
            // Circular logging, auto-created paths and suppressed information events are queued
            // here, together with limits for version pages, open tables and log file size.
            var result = new InstanceBuilder(databaseFile)
                           .Param(JET_param.CircularLog, 1)
                           .Param(JET_param.CreatePathIfNotExist, 1)
                           .Param(JET_param.NoInformationEvent, 1)
                           .Param(JET_param.MaxVerPages, 64*1024)
                           .Param(JET_param.MaxOpenTables, 1024)
                           .Param(JET_param.LogFileSize, 256);
            return result;
        }

        public InstanceBuilder SetDisplayName(string newName) {
            this.DisplayName = newName;
            return this;
        }

        public InstanceBuilder SetInstanceName(string newName) {
            this.InstanceName = newName;
            return this;
        }

        public EsentInstance Build() {
            var instance = new Instance(InstanceName, DisplayName);
            // Enumerate all the init functions and set the properties.
            foreach (var action in _initInstanceActions) {
                // Queued parameters must be applied before Init below; they run first, and the
                // directory assignments that follow override any queued value for those same
                // parameters.
                action(instance);
            }
            {
                var dbDir = DatabaseFile.Directory.FullName;
                instance.Parameters.SystemDirectory = Path.Combine(dbDir, "system");
                instance.Parameters.LogFileDirectory = Path.Combine(dbDir, "logs");
                instance.Parameters.TempDirectory = Path.Combine(dbDir, "temp");

                // Lost log files are ignored during replay only where Windows 7 features are
                // available; otherwise default init flags are used.
                InitGrbit grbit = EsentVersion.SupportsWindows7Features ? Windows7Grbits.ReplayIgnoreLostLogs : InitGrbit.None;
                instance.Init(grbit);

                return new EsentInstance(instance, DatabaseFile);
            }
        }

        // queues the parameter so that it is applied to the instance
        // once it has been created, before it is initialized
        public InstanceBuilder Param(JET_param param, string value) {
            _initInstanceActions.Add(instance => Api.JetSetSystemParameter(instance, JET_SESID.Nil, param, 0, value));
            return this;
        }

        public InstanceBuilder Param(JET_param param, int value) {
            // The integer form passes the value in the numeric slot and null for the string.
            _initInstanceActions.Add(instance => Api.JetSetSystemParameter(instance, JET_SESID.Nil, param, value, null));
            return this;
        }
    }

    sealed class EsentInstance : IDisposable {
        readonly Instance _instance;
        readonly FileInfo _databaseFile;

        internal EsentInstance(Instance instance, FileInfo databaseFile) {
            if (instance == null) throw new ArgumentNullException("instance");
            _instance = instance;
            _databaseFile = databaseFile;
        }

        public IConnection OpenConnection() {
            var fileName = _databaseFile.FullName;
            // Each connection gets its own session; if attaching or opening fails, the session is
            // ended before the exception is rethrown so it does not leak.
            var session = new Session(_instance);
            JET_DBID dbid;
            try {
                // attaching will trigger recovery for us.
                Api.JetAttachDatabase(session, fileName, AttachDatabaseGrbit.None);
                Api.JetOpenDatabase(session, fileName, string.Empty, out dbid, OpenDatabaseGrbit.None);
            } catch {
                session.End();
                throw;
            }
            var connection = new Connection(session, dbid);
            return connection;
        }

        public IConnection Create(DatabaseCreationMode mode = DatabaseCreationMode.None) {
            var fileName = _databaseFile.FullName;
            var session = new Session(_instance);
            // Only OverwriteExisting replaces an existing file; any other mode creates the
            // database without the overwrite flag.
            var cdbGrbit = DatabaseCreationMode.OverwriteExisting == mode
                ? CreateDatabaseGrbit.OverwriteExisting
                : CreateDatabaseGrbit.None;
            JET_DBID dbid;
            try {
                Api.JetCreateDatabase(session, fileName, string.Empty, out dbid, cdbGrbit);
            } catch {
                session.End();
                throw;
            }
            var connection = new Connection(session, dbid);
            return connection;
        }

        public void Dispose() {
            // Close the instance.
            _instance.Term();
        }
    }
}
