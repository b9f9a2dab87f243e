/*
 * Tests a document engine that runs in a temporary folder behind an HTTP server on a loopback
 * port, driven through client sessions and raw REST calls. The constructor builds the store with
 * one "notes" collection, starts the server, and adds a second "/versioned" mount whose documents
 * API is given "notes". The auth provider resolves only the token "bob" to a user. Dispose stops
 * the server, then the engine, then deletes the folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using CaltaBex.Client;
using CaltaBex.Common;
using CaltaBex.Documents;
using CaltaBex.Linq;
using CaltaBex.Server;
using Newtonsoft.Json.Linq;
using Owin;
using Tests.Documents;
using Xunit;
using DocumentSession = CaltaBex.Client.DocumentSession;

namespace Tests.Server
{
    public sealed class DocumentServerTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance gives each test object its own store folder, so tests never
        /// share a database file.
        /// </summary>
        readonly string _folder = Path.Combine(Path.GetTempPath(), "server-" + Guid.NewGuid().ToString("N"));
        readonly IDocumentEngine _engine;
        readonly IDisposable _server;
        readonly string _docs;

        public DocumentServerTests()
        {
            _engine = new EngineBuilder { DbFile = new FileInfo(Path.Combine(_folder, "store.db")), CreateNew = true }.AddDocumentType<Note>().Build();
            // The collection is created and applied through a root admin session before the server
            // starts, because every test reads and writes "notes".
            using (var root = _engine.OpenSession<IRootSession>(Users.LocalAdmin))
            {
                root.CreateCollection("notes");
                root.ApplyChanges();
            }
            // The same port goes into both the base URL and the server, so every client built from
            // _docs reaches this server.
            var port = LoopbackHttp.FreePort();
            _docs = "http://127.0.0.1:" + port + "/docs";
            // The provider returns a user only for the token "bob" and null for any other token;
            // PermissionsAreReadAndReplaced relies on the null case for "stranger".
            _server = ServerBuilder.New()
                .WithPort(port)
                .WithDocumentStore(_engine)
                .WithAuthProvider((db, token) => token == "bob" ? Users.Create("bob", "bob", null, new string[0]) : null)
                .WithAppExtensions(app => app.Map(new Microsoft.Owin.PathString("/versioned"), v => v.UseDocumentsApi(new[] { "notes" })))
                .Start();
        }

        /// <summary>
        /// The server is stopped before the engine, so no request can reach a disposed engine, and
        /// the folder is deleted only after both are gone.
        /// </summary>
        public void Dispose()
        {
            _server.Dispose();
            _engine.Dispose();
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// The local admin's name is the token; VersionedCollectionsKeepRevisions passes the
        /// "/versioned" base URL instead of _docs.
        /// </summary>
        DocumentSession Admin(string endpoint = null)
        {
            return new DocumentSession(null, endpoint ?? _docs, Users.LocalAdmin.Name);
        }

        /// <summary>
        /// Copies from the stream's current position to its end; the caller keeps ownership of the
        /// stream.
        /// </summary>
        static byte[] ReadAll(Stream stream)
        {
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        [Fact]
        public void DocumentsAreAddedReadChangedAndRemoved()
        {
            var session = Admin();
            Assert.Contains("notes", session.GetCollections());
            var notes = session.GetCollection<Note>();
            var id = notes.Add(new Note { Title = "a", Stars = 1 });
            notes.Update(id, new Note { Title = "b", Stars = 2 });
            new RestClient(null, _docs, Users.LocalAdmin.Name).Patch("notes/" + id, JObject.Parse("{\"$set\":{\"Stars\":5}}"));

            var read = notes.Get(id);
            // After an Update and a Patch that sets only Stars, the title from the Update stays
            // "b", Stars is 5, and the version is still 1 on this unversioned mount.
            Assert.Equal(new object[] { "b", 5, 1 }, new object[] { read.Value.Title, read.Value.Stars, read.Version });
            Assert.Equal(Operations.Owner | Operations.Manage, read.EffectiveOps);
            // Version 1 therefore returns the latest values, not the first ones added.
            Assert.Equal("b", notes.Get(id, 1).Value.Title);
            // The untyped collection returns raw JSON, so the title is read by key.
            Assert.Equal("b", session.GetCollection("notes").Get(id).Value.Value<string>("Title"));

            notes.Remove(id);
            Assert.Throws<DocumentNotFoundException>(() => notes.Get(id));
            // Removing an already removed id fails the same way as reading it.
            Assert.Throws<DocumentNotFoundException>(() => notes.Remove(id));
        }

        [Fact]
        public void DocumentsAreFoundCountedAndRemovedBySelector()
        {
            var notes = Admin().GetCollection<Note>();
            notes.Add(new Note { Title = "apple", Stars = 5 });
            notes.Add(new Note { Title = "lemon", Stars = 2 });
            notes.Add(new Note { Title = "cherry", Stars = 4 });

            // $gt 3 matches apple (5) and cherry (4); the titles are sorted because the reply
            // order is not fixed.
            Assert.Equal(new[] { "apple", "cherry" }, notes.Find(JObject.Parse("{\"Stars\":{\"$gt\":3}}")).Select(e => e.Value.Title).OrderBy(t => t));
            // The LINQ predicate needs both parts: lemon matches "l%" and has 2 stars, fewer than
            // 3.
            Assert.Equal(new[] { "lemon" }, notes.Find(n => n.Title.Like("l%") && n.Stars < 3).Select(e => e.Value.Title));
            Assert.Equal(3, notes.Count);
            // $gte 4 removes apple and cherry, so the returned count is 2 and one note remains.
            Assert.Equal(2, notes.Remove(JObject.Parse("{\"Stars\":{\"$gte\":4}}")));
            Assert.Equal(1, notes.Count);
            // Posting a JSON array adds each element, and the reply's "id" is an array with one id
            // per element, taking the count from 1 to 3.
            var added = (JArray)new RestClient(null, _docs, Users.LocalAdmin.Name).Post("notes", JArray.Parse("[{\"Title\":\"x\"},{\"Title\":\"y\"}]"))["id"];
            Assert.Equal(2, added.Count);
            Assert.Equal(3, notes.Count);
            // The n-th document gets the n-th content part.
            var withContent = (JArray)new RestClient(null, _docs, Users.LocalAdmin.Name).PostMultipart("notes", new RestClient.MimePart(JArray.Parse("[{\"Title\":\"p\"},{\"Title\":\"q\"}]")),
                new RestClient.MimePart(s => s.WriteByte(1)), new RestClient.MimePart(s => s.WriteByte(2)))["id"];
            // Each content is read back as bytes joined by commas, so the contents written as 1
            // and 2 compare as "1" and "2".
            Assert.Equal(new[] { "1", "2" }, withContent.Select(id => string.Join(",", ReadAll(notes.OpenContentRead(notes.Get((string)id))))));
        }

        [Fact]
        public void VersionedCollectionsKeepRevisions()
        {
            // Only the "/versioned" mount keeps revisions for this collection.
            var notes = Admin(_docs.Replace("/docs", "/versioned")).GetCollection<Note>();
            var id = notes.Add(new Note { Title = "v1" });
            notes.Update(id, new Note { Title = "v2" });
            // Revisions come newest first, each with its own version number.
            Assert.Equal(new[] { "v2:2", "v1:1" }, notes.GetRevisions(id).Select(r => r.Value.Title + ":" + r.Version));
            Assert.Equal("v1", notes.Get(id, 1).Value.Title);
            // The same id on the plain mount has no revisions to list.
            Assert.Throws<InvalidOperationException>(() => Admin().GetCollection<Note>().GetRevisions(id));
        }

        [Fact]
        public void ContentIsUploadedAndDownloaded()
        {
            var notes = Admin().GetCollection<Note>();
            var text = System.Text.Encoding.UTF8.GetBytes("<report/>");
            var plain = notes.Add(new Note { Title = "plain" }, s => s.Write(text, 0, text.Length), null, DocumentStatus.None);
            Assert.Equal(text, ReadAll(notes.OpenContentRead(notes.Get(plain))));

            byte[] gzipped;
            using (var buffer = new MemoryStream())
            {
                // The gzip stream must be disposed before ToArray so its final block is written;
                // leaveOpen keeps the buffer usable.
                using (var gzip = new GZipStream(buffer, CompressionMode.Compress, true)) gzip.Write(text, 0, text.Length);
                gzipped = buffer.ToArray();
            }
            var packed = notes.Add(new Note { Title = "packed" }, s => s.Write(gzipped, 0, gzipped.Length), null, DocumentStatus.None);
            var client = new RestClient(null, _docs, Users.LocalAdmin.Name);
            // A plain request returns the stored gzip bytes unchanged.
            Assert.Equal(gzipped, ReadAll(client.GetStream("notes/" + packed + "/content")));
            // With save=true and a file name, the server returns the decompressed text.
            Assert.Equal(text, ReadAll(client.GetStream("notes/" + packed + "/content", "save=true&filename=r.xml")));
            // With zip=true the reply is a zip archive whose entry is named "r.xml" although the
            // request names the file "r".
            using (var zip = new ZipArchive(new MemoryStream(ReadAll(client.GetStream("notes/" + packed + "/content", "save=true&zip=true&filename=r")))))
                Assert.Equal(text, ReadAll(zip.GetEntry("r.xml").Open()));

            // Updating with a new writer replaces the plain content with the gzip bytes.
            notes.Update(plain, new Note { Title = "plain" }, s => s.Write(gzipped, 0, gzipped.Length), "new content", false);
            Assert.Equal(gzipped, ReadAll(notes.OpenContentRead(notes.Get(plain))));
            // A failed reply that is no JSON error is not taken for the content.
            Assert.Throws<System.Net.Http.HttpRequestException>(() => client.GetStream("notes/" + plain + "/content/none"));
        }

        [Fact]
        public void PermissionsAreReadAndReplaced()
        {
            var notes = Admin().GetCollection<Note>();
            var first = notes.Add(new Note { Title = "first" });
            var second = notes.Add(new Note { Title = "second" });
            var bob = new DocumentSession(null, _docs, "bob").GetCollection<Note>();
            // Bob has no entry in the ACL yet, so reading is denied.
            Assert.Throws<AccessDeniedException>(() => bob.Get(first));
            // A token the provider knows no user for is anonymous.
            Assert.Empty(new DocumentSession(null, _docs, "stranger").GetCollection<Note>().Scan());

            // The ACL is replaced by a single Read entry for bob's user role, so bob can read but
            // not update.
            notes.ReplaceAcl(first, new[] { new AccessControlEntry(Role.UserRolePrefix + "bob", Operations.Read) });
            Assert.Contains(notes.RetrieveAcl(first), e => e.Role == Role.UserRolePrefix + "bob" && e.Operations == Operations.Read);
            Assert.Equal("first", bob.Get(first).Value.Title);
            Assert.Throws<AccessDeniedException>(() => bob.Update(first, new Note { Title = "mine" }));

            var client = new RestClient(null, _docs, "bob");
            // Effective permissions are reported per document as an operation name, "None" where
            // bob has no grant.
            Assert.Equal("Read", client.Get("notes/" + first + "/effectivepermissions").Value<string>("operations"));
            Assert.Equal("None", client.Get("notes/" + second + "/effectivepermissions").Value<string>("operations"));
            var admin = new RestClient(null, _docs, Users.LocalAdmin.Name);
            // A comma-separated id list applies the same entries to both documents in one request.
            admin.Patch("notes/permissions", new[] { new AccessControlEntry("Everyone", Operations.Read) }, "id=" + first + "," + second);
            var both = (JArray)admin.Get("notes/permissions", "id=" + first + "," + second)["value"];
            Assert.Equal(2, both.Count(e => e.Value<string>("Role") == "Everyone"));
            // Even the admin is denied when an entry names the "administrator" role.
            Assert.Throws<AccessDeniedException>(() => admin.Patch("notes/permissions", new[] { new AccessControlEntry("administrator", Operations.Read) }, "id=" + first));
            // The "$anonymous" token cannot add documents.
            Assert.Throws<AccessDeniedException>(() => new DocumentSession(null, _docs, "$anonymous").GetCollection<Note>().Add(new Note()));
        }

        [Fact]
        public void StoreIsExportedAndImported()
        {
            var session = Admin();
            var id = session.GetCollection<Note>().Add(new Note { Title = "kept" });
            var export = new MemoryStream();
            session.Export(export, zip: true);
            session.GetCollection<Note>().Remove(id);

            // The export stream is left at its end, so its bytes are copied into a fresh stream
            // that starts at position 0; the import brings back the removed note under the same
            // id.
            session.Import(new MemoryStream(export.ToArray()));
            Assert.Equal("kept", session.GetCollection<Note>().Get(id).Value.Title);
        }
    }
}
