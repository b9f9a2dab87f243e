/*
 * Runs the whole program end to end. RunningProgram gets a callback that builds a small site
 * folder and passes it through "--site". The tests cover the document store over HTTP and with a
 * bad token, the interactive shell, static and admin routing, a hub call for workers, and saving
 * model drafts.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using ActiveReports.DataModel.SemanticModeling;
using ActiveReports.Server.Documents;
using ActiveReports.Server.RestApi;
using ActiveReports.Server.RestApi.Servicing;
using CaltaBex.Common;
using CaltaBex.Shell;
using Newtonsoft.Json.Linq;
using Xunit;
using DocumentSession = CaltaBex.Client.DocumentSession;

namespace Tests.RestApi
{
    public sealed class ProgramTests : IDisposable
    {
        /// <summary>
        /// The callback receives the program's folder, writes the site files there, and returns the
        /// extra command-line arguments.
        /// </summary>
        readonly RunningProgram _running = new RunningProgram(folder =>
        {
            var site = Directory.CreateDirectory(Path.Combine(folder, "site"));
            File.WriteAllText(Path.Combine(site.FullName, "index.html"), "<p>home</p>");
            Directory.CreateDirectory(Path.Combine(site.FullName, "css"));
            File.WriteAllText(Path.Combine(site.FullName, "css", "a.css"), "p{}");
            Directory.CreateDirectory(Path.Combine(site.FullName, "designer", "1.0"));
            File.WriteAllText(Path.Combine(site.FullName, "designer", "1.0", "bundle.js"), "//");
            Directory.CreateDirectory(Path.Combine(site.FullName, "admin", "app"));
            File.WriteAllText(Path.Combine(site.FullName, "admin", "index.html"), "<p>admin</p>");
            File.WriteAllText(Path.Combine(site.FullName, "admin", "app", "x.js"), "var x;");
            return new[] { "--site", site.FullName };
        });
        readonly Program _program;

        public ProgramTests()
        {
            _program = _running.Program;
        }

        public void Dispose()
        {
            _running.Dispose();
        }

        string Get(string path)
        {
            var response = _running.Send(HttpMethod.Get, path);
            // Joins status, content type and body into one string, so a single equality check
            // covers all three.
            return (int)response.StatusCode + " " + response.Content.Headers.ContentType + " " + response.Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void StartedProgramServesTheStore()
        {
            var models = _running.Docs.GetCollection<Model>();
            var id = models.Add(new Model { Id = "m1", Name = "Sales" });
            Assert.Equal("Sales", models.Get(id).Value.Name);
            // A client session with an unknown token is refused with AccessDeniedException when it
            // adds a document.
            Assert.Throws<AccessDeniedException>(() => new DocumentSession(null, _running.Url + "/docs", "unknown token").GetCollection<Model>().Add(new Model()));
        }

        [Fact]
        public void ShellListsCountsAndFinds()
        {
            // Documents are written as the local admin, and ApplyChanges saves them before the
            // shell reads them.
            using (var session = _program.Store.OpenSession(Users.LocalAdmin))
            {
                session.Insert(new Model { Id = "m1", Name = "Sales" });
                session.Insert(new Model { Id = "m2", Name = "Stock" });
                session.ApplyChanges();
            }
            // The console streams are swapped for the shell and restored in finally, so later code
            // gets the real console back.
            var input = Console.In;
            var output = Console.Out;
            var written = new StringWriter();
            try
            {
                // The trailing models.count after exit must print nothing, because all lines after
                // the first count are joined and parsed as one JSON object.
                Console.SetIn(new StringReader("ls\nmodels.count\nmodels.find {\"Name\":\"Stock\"}\nexit\nmodels.count\n"));
                Console.SetOut(written);
                _program.Store.Repl();
            }
            finally
            {
                Console.SetIn(input);
                Console.SetOut(output);
            }
            // Removes the ">>> " prompt and blank lines, leaving only command output.
            var lines = written.ToString().Split('\n').Select(l => l.Replace(">>> ", "").Trim()).Where(l => l.Length > 0).ToArray();
            var collections = _program.Store.GetCollections();
            // ls prints every collection name in GetCollections order, and models.count prints 2.
            Assert.Equal(collections.Concat(new[] { "2" }), lines.Take(collections.Length + 1));
            Assert.Equal("Stock", JObject.Parse(string.Join("", lines.Skip(collections.Length + 1))).Value<string>("Name"));
        }

        [Fact]
        public void SiteFilesBundleListAndAdminPathsAreServed()
        {
            Assert.Equal("200 text/html <p>home</p>", Get("/"));
            Assert.Equal("200 text/css p{}", Get("/css/a.css"));
            // The bundle route lists the version folders under designer, mapping "v1.0" to "1.0".
            Assert.Equal("200 text/javascript {\"v1.0\":\"1.0\"}", Get("/designer/bundle"));
            // An admin path with no matching file falls back to admin/index.html.
            Assert.Equal("200 text/html <p>admin</p>", Get("/admin/users/42"));
            // The path segments between admin and app are ignored, so this request is served from
            // admin/app/x.js.
            Assert.Equal("200 application/javascript var x;", Get("/admin/reports/9/app/x.js"));
            Assert.StartsWith("404", Get("/missing.html"));
        }

        [Fact]
        public void MonitorHubAnswersRequestWorkers()
        {
            var answer = _running.Send(HttpMethod.Post, "/signalr/send", new StringContent("{\"H\":\"MonitorHub\",\"M\":\"RequestWorkers\",\"A\":[],\"I\":7}"));
            var json = JObject.Parse(answer.Content.ReadAsStringAsync().Result);
            Assert.Equal(7, json.Value<int>("I"));
            Assert.Equal(new[] { "agent-1", "agent-2" }, json["R"]["Workers"].Select(w => w.Value<string>("Name")));
        }

        [Fact]
        public void ModelDraftStorageSavesTheDraftOfALoadedModel()
        {
            var model = new SemanticModel();
            model.DataSourceView.DataSources.Add(new DataSource { Name = "main", Provider = "SQLITE", ConnectionString = "Data Source=x.db" });
            var content = model.Serialize();
            // The draft is expected to record this user as its owner.
            var ann = Users.Create("ann", "ann", null, new[] { "Administrator" });
            using (var session = _program.Store.OpenSession(ann))
            {
                session.GetCollection<Model>().Add(new Model { Id = "m1", Name = "Sales" }, s => s.Write(content, 0, content.Length));
                session.ApplyChanges();
            }
            using (var storage = new ModelDraftStorage(_program.Store, TimeSpan.FromMinutes(3), TimeSpan.FromMinutes(60)))
            using (var session = _program.Store.OpenSession(ann))
            {
                // No draft exists until the model has been loaded through the storage.
                Assert.Null(storage.GetModelDraft("m1", session));
                var loaded = storage.GetSemanticModel("m1", session);
                Assert.Equal("Data Source=x.db", loaded.DataSourceView.DataSources.Single().ConnectionString);
                loaded.DataSourceView.DataSources.Single().Name = "changed";
                // Disposing the storage writes a draft of the loaded, changed model; the checks
                // below read it back through the same session.
                storage.Dispose();
                var draft = storage.GetModelDraft("m1", session);
                // The draft carries the model's id and name and the user who loaded it.
                Assert.Equal(new[] { "m1", "Sales", "ann" }, new[] { draft.Value.Id, draft.Value.Name, draft.Value.User });
                var definition = new ActiveReports.DataModel.SemanticModeling.Definition.SemanticModelDefinition();
                definition.Load(session.GetContent(draft));
                Assert.Equal("changed", definition.Model.DataSourceView.DataSources.Single().Name);
            }
            // Asking for a model id that does not exist throws DocumentNotFoundException.
            Assert.Throws<DocumentNotFoundException>(() => new ModelDraftStorage(_program.Store, TimeSpan.FromMinutes(3), TimeSpan.FromMinutes(60)).GetModel("none", _program.Store.OpenSession(ann)));
        }
    }
}
