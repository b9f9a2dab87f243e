/*
 * Hosts the REST API server and can restart or shut it down. Start builds a server with
 * ServerBuilder: it sets the port, the document store, a token-based user resolver and an error
 * handler, and passes Configure to set up the app pipeline. Configure creates a model draft
 * storage, maps the SignalR monitor hub, registers app extensions and API handlers. When a site
 * directory exists, it also adds a designer bundle endpoint and a static file server. The running
 * server handle and each draft storage go into one list, so Restart and Dispose tear them down
 * together.
 */
using Owin;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Web;
using ActiveReports.Server.RestApi.Handlers;
using ActiveReports.Server.RestApi.Servicing;
using ActiveReports.Server.RestApi.SiteHandlers;
using ActiveReports.Server.Security;
using ActiveReports.Server.Servicing;
using CaltaBex.Common;
using CaltaBex.Server;
using System.Linq;
using Microsoft.AspNet.SignalR;
using Microsoft.Owin.StaticFiles;
using Microsoft.Owin.StaticFiles.ContentTypes;
using Microsoft.Owin;
using Microsoft.Owin.FileSystems;
using Owin.Routing;
using ServiceContainer = ActiveReports.Server.Servicing.ServiceContainer;
using IServiceProvider = ActiveReports.Server.Servicing.IServiceProvider;

namespace ActiveReports.Server.RestApi
{
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
    public sealed class RestApiServer
    : IDisposable
    {
        /// <summary>
        /// These two values become the auto-save and hash-clearing periods given to
        /// ModelDraftStorage.
        /// </summary>
        private const int ModelEditorAutoSaveInterval = 3; // minutes
        private const int ModelEditorHashClearInterval = 60; // minutes

        #region Private data

        private readonly IServiceProvider _serviceProvider;
        private bool _isDisposed;
        /// <summary>
        /// Holds the handle returned by Start and the draft storages that Configure adds. Restart
        /// and Dispose dispose every entry and then empty the list.
        /// </summary>
        private readonly List<IDisposable> _disposables = new List<IDisposable>();

        #endregion

        public RestApiServer(IServiceProvider serviceProvider, Config config = null)
        {
            _serviceProvider = serviceProvider;

            // The server starts during construction, so the service provider must already supply
            // IDocumentEngine; a null config falls back to defaults in Start.
            _disposables.Add(Start(config));
        }

        /// <summary>
        /// The store is looked up from the service provider on each access; it throws
        /// ObjectDisposedException once the server is disposed.
        /// </summary>
        private IDocumentEngine Store
        {
            get
            {
                EnsureNotDisposed();
                return _serviceProvider.Get<IDocumentEngine>();
            }
        }

        public sealed class Config
        {
            public DirectoryInfo SiteDirectory;
            /// <summary>
            /// Start also treats a port of 0 as this default.
            /// </summary>
            public int Port = 42011;
        }

        /// <summary>
        /// After Dispose this throws ObjectDisposedException, because Start reads Store; otherwise
        /// old servers and draft storages are disposed before the new server starts.
        /// </summary>
        public void Restart(Config config)
        {
            foreach (var d in _disposables)
                d.Dispose();
            _disposables.Clear();
            _disposables.Add(Start(config));
        }

        /// <summary>
        /// Port 0 maps to 42011; for example, Port = 8080 stays 8080.
        /// </summary>
        private IDisposable Start(Config config)
        {
            if (config == null)
                config = new Config();
            return ServerBuilder.New()
                                .WithPort(config.Port == 0 ? 42011 : config.Port)
                                .WithDocumentStore(Store)
                                .WithAppExtensions(app => Configure(app, config))
                                .WithAuthProvider((db, token) => UserIdentificationImpl.ResolveUser(token, db, _serviceProvider))
                                .WithErrorHandler(ErrorHandler.Handle)
                                .Start();
        }
        private IAppBuilder Configure(IAppBuilder app, Config config)
        {
            var draftStorage = new ModelDraftStorage(Store, TimeSpan.FromMinutes(ModelEditorAutoSaveInterval),
                TimeSpan.FromMinutes(ModelEditorHashClearInterval));
            // Tracked so the storage and its timers are disposed along with the server on Restart
            // or Dispose.
            _disposables.Add(draftStorage);
            // Wraps the shared provider and adds the draft storage and config, so app extensions
            // and handlers can resolve them.
            var serviceContainer = new ServiceContainer(_serviceProvider);
            serviceContainer.Insert<IModelDraftStorage>(() => draftStorage);
            serviceContainer.Insert(config);

            // The factory reads the actor facility from the service provider each time SignalR
            // creates a hub instance.
            GlobalHost.DependencyResolver.Register(typeof(MonitorHub), () => new MonitorHub(_serviceProvider.Get<IAkkaNetFacility>()));
            app.MapSignalR("/signalr", new HubConfiguration { EnableDetailedErrors = true, EnableJavaScriptProxies = true });

            app = app.RegisterAppExtensions(serviceContainer);

#pragma warning disable 612
            // Warning 612 marks use of obsolete members, and these handler registrations use them.
            app = app.UseApi<I18nHandler>()
                     .UseApi<ResourceHttpHandler>()
                     .UseApi<CustomUiHttpHandler>()
                     .UseAdminSitePathRewrite();
#pragma warning restore 612

            // Without an existing site directory, neither the designer bundle endpoint nor static
            // files are served.
            if (config.SiteDirectory != null && config.SiteDirectory.Exists)
            {   // If we have a site directory, add a file server to serve the content
                var mimeTypesFileContentProvider = new FileExtensionContentTypeProvider();
                #region work around exception on opening WOFF-font
                var mimeMappings = mimeTypesFileContentProvider.Mappings;
                // Each extension is removed before it is added, because Add on the mappings
                // dictionary throws when the key already exists.
                mimeMappings.Remove(".properties"); //tell AR Server that it is not the text for download
                mimeMappings.Remove(".woff"); //tell AR Server that it is not the font for download
                mimeMappings.Add(".less", "text/css");
                mimeMappings.Add(".properties", "text/plain");
                mimeMappings.Add(".woff", "application/x-font-woff");
                mimeMappings.Add(".woff2", "application/x-font-woff");
                #endregion work around exception on opening WOFF-fonts

                var fileServerOptions = new FileServerOptions
                                        {
                                            EnableDefaultFiles = true,
                                            FileSystem = new PhysicalFileSystem(config.SiteDirectory.FullName),
                                            RequestPath = new PathString("")
                                        };
                // When both files exist, index.debug.html is served first because it is listed
                // first.
                fileServerOptions.DefaultFilesOptions.DefaultFileNames = new[] { "index.debug.html", "index.html" };
                fileServerOptions.StaticFileOptions.ContentTypeProvider = mimeTypesFileContentProvider;

                // This middleware goes in before the file server, so /designer/bundle is answered
                // before any static file lookup.
                app = ConfigureDesignerBundle(app, config.SiteDirectory);

                return app.UseFileServer(fileServerOptions);
            }
            return app;
        }

        internal IAppBuilder ConfigureDesignerBundle(IAppBuilder builder, DirectoryInfo siteDirectory)
        {
            return builder.Use(async (context, next) =>
            {
                var path = new DirectoryInfo(Path.Combine(siteDirectory.FullName, "designer"));
                var requestedPath = context.Request.Path;
                // Only the exact, case-sensitive path /designer/bundle is handled; all other
                // requests pass on to the next middleware.
                if (requestedPath.Value == @"/designer/bundle")
                {
                    // Each subfolder holding a bundle.js becomes one entry. For example, folders
                    // 1.0 (with bundle.js) and 2.0 (without) give {"v1.0":"1.0"}.
                    var versions = path.GetDirectories()
                                       .Where(info => info.GetFiles("bundle.js").Length > 0)
                                       .Select(info => new { name = "v" + info.Name, path = info.Name})
                                       .ToDictionary(arg => arg.name, arg => arg.path);
                    context.Response.ContentType = "text/javascript";
                    context.Response.Write(SerializationExtension.ConvertToJson(versions));
                    // Returning without calling next ends the pipeline for this request.
                    return;
                }
                
                await next();
            });
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
                throw new ObjectDisposedException("Storages._instance");
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~RestApiServer()
        {
            // The finalizer only marks the object disposed, because the tracked disposables are
            // managed objects that may already be finalized.
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            // Repeated calls do nothing, so disposing twice is harmless.
            if (_isDisposed)
                return;
            if (disposing)
            {
                foreach (var d in _disposables)
                    d.Dispose();
                _disposables.Clear();
            }
            _isDisposed = true;
        }
    }
}
