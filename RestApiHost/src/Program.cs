/*
 * Starts the REST API host. Start parses the options, opens or creates the document store, and
 * makes sure each document type's collection exists. It then fills a service container with the
 * store, sign-in, configuration and job services and starts the server on it. Each disposable part
 * is pushed on a stack as it is made and Dispose pops them, so the server stops before the jobs
 * and the jobs before the store. Main keeps all of this alive while the console shell runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ActiveReports.Server.Configuration;
using ActiveReports.Server.Documents;
using ActiveReports.Server.Implementation;
using ActiveReports.Server.Journal;
using ActiveReports.Server.Remoting.Controller;
using ActiveReports.Server.RestApi.Servicing;
using ActiveReports.Server.Security;
using ActiveReports.Server.Servicing;
using CaltaBex.Common;
using CaltaBex.Documents;
using CaltaBex.Shell;
using Jobs;
using SignIn;

namespace ActiveReports.Server.RestApi
{
    /// <summary>
    /// The program: the document store in a data folder, the services, the REST API server, and
    /// the store's shell on the console until "exit".
    /// Options: --port N (42011), --data folder (App_Data), --site folder (none).
    /// </summary>
    internal sealed class Program : IDisposable
    {
        /// <summary>The document types the program stores.</summary>
        internal static readonly Type[] DocumentTypes = { typeof(Model), typeof(ModelDraft), typeof(Resource), typeof(User), typeof(Report), typeof(SharedDataSet), typeof(SharedDataSource) };

        private readonly Stack<IDisposable> _parts = new Stack<IDisposable>();

        public IDocumentEngine Store { get; private set; }
        public ServiceContainer Services { get; private set; }

        public static int Main(string[] args)
        {
            using (var program = Start(args))
                program.Store.Repl();
            return 0;
        }

        public static Program Start(string[] args)
        {
            // Arguments are read in name-value pairs: "--port 8080 --data store" gives port=8080
            // and data=store, a trailing odd argument is dropped, and a repeated name makes
            // ToDictionary throw.
            var options = Enumerable.Range(0, args.Length / 2).ToDictionary(i => args[2 * i].TrimStart('-'), i => args[2 * i + 1], StringComparer.OrdinalIgnoreCase);
            string value;
            var data = new DirectoryInfo(options.TryGetValue("data", out value) ? value : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data"));
            // Create does nothing when the folder already exists.
            data.Create();
            var program = new Program();
            var dbFile = new FileInfo(Path.Combine(data.FullName, "store.db"));
            // Expired temporary documents are removed every minute.
            var builder = new EngineBuilder { DbFile = dbFile, CreateNew = !dbFile.Exists, TemporaryExpirationPeriod = 60000 };
            foreach (var type in DocumentTypes)
                builder.AddDocumentType(type);
            program.Store = program.Own(builder.Build());
            // The collections are created in a local-admin root session and committed together by
            // ApplyChanges before any service is given the store.
            using (var root = program.Store.OpenSession<IRootSession>(Users.LocalAdmin))
            {
                foreach (var type in DocumentTypes)
                    root.CreateCollection(Conventions.GetCollectionName(type));
                root.ApplyChanges();
            }

            program.Services = new ServiceContainer();
            program.Services.Insert(program.Store);
            program.Services.Insert<ISecurityProvider>(new SignInService());
            program.Services.Insert<IConfiguration>(new AppSettingsConfiguration());
            // One object serves as controller, journal and journal watcher, and the job facade
            // wraps it again, so all of these share its state.
            var jobs = program.Own(new JobController(program.Store, 2));
            program.Services.Insert<IControllerService>(jobs);
            program.Services.Insert<IJournal>(jobs);
            program.Services.Insert<IJournalWatcher>(jobs);
            program.Services.Insert<IJobFacade>(new JobFacade(jobs, jobs, jobs));
            program.Services.Insert<IAkkaNetFacility>(program.Own(new AkkaNetFacility(() => jobs.Workers, jobs.CancelJob)));
            // A --port value that is not an integer makes int.Parse throw a FormatException.
            program.Own(new RestApiServer(program.Services, new RestApiServer.Config
            {
                Port = options.TryGetValue("port", out value) ? int.Parse(value) : 42011,
                SiteDirectory = options.TryGetValue("site", out value) ? new DirectoryInfo(value) : null,
            }));
            return program;
        }

        private T Own<T>(T part) where T : IDisposable
        {
            _parts.Push(part);
            return part;
        }

        public void Dispose()
        {
            while (_parts.Count > 0)
                _parts.Pop().Dispose();
        }
    }
}
