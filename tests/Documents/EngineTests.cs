using System;
using System.IO;
using System.Linq;
using CaltaBex.Common;
using CaltaBex.Documents;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.Documents
{
    public class Note
    {
        public string Title { get; set; }
        public int Stars { get; set; }
        public string[] Tags { get; set; }
    }

    public sealed class EngineTests : IDisposable
    {
        readonly string _folder = Path.Combine(Path.GetTempPath(), "engine-" + Guid.NewGuid().ToString("N"));

        IDocumentEngine Build(Action<EngineBuilder> configure = null)
        {
            var builder = new EngineBuilder { DbFile = new FileInfo(Path.Combine(_folder, "store.db")), CreateNew = !File.Exists(Path.Combine(_folder, "store.db")) }
                .AddDocumentType<Note>();
            if (configure != null) configure(builder);
            var engine = builder.Build();
            // As the program does at its start: a table for each document type.
            using (var root = engine.OpenSession<IRootSession>(Users.LocalAdmin))
            {
                root.CreateCollection("notes");
                root.ApplyChanges();
            }
            return engine;
        }

        public void Dispose()
        {
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        }

        [Fact]
        public void SessionKeepsAppliedChangesAndDropsTheRest()
        {
            using (var engine = Build())
            {
                using (var session = engine.OpenSession(Users.LocalAdmin))
                {
                    session.Insert(new Note { Title = "kept" });
                    session.ApplyChanges();
                    session.Insert(new Note { Title = "dropped" });
                }
                var joe = Users.Create("joe", "k1", null, new string[0]);
                using (engine.OpenSession(joe)) { }
                using (var session = engine.OpenSession(Users.LocalAdmin))
                {
                    Assert.Equal(new[] { "kept" }, session.GetCollection<Note>().Scan().Select(e => e.Value.Title));
                    using (var asJoe = session.Impersonate(joe))
                    {
                        Assert.Equal("joe", asJoe.GetCurrentUser().Name);
                        Assert.Empty(asJoe.GetCollection<Note>().Scan());
                    }
                }
            }
        }

        [Fact]
        public void CollectionsKeepDocumentsContentAndVersions()
        {
            using (var engine = Build())
            using (var session = engine.OpenSession(Users.LocalAdmin))
            {
                var notes = session.GetCollection<Note>();
                var id = notes.Add(new Note { Title = "a", Stars = 1 }, s => s.Write(new byte[] { 1, 2, 3 }, 0, 3), "first");
                notes.Update(id, new Note { Title = "a2", Stars = 2 }, null, "in place", false);
                notes.Update(id, new Note { Title = "a3", Stars = 3 }, null, "new version", true);
                var other = notes.Add(new Note { Title = "b" });
                session.ApplyChanges();

                var latest = notes.Get(id);
                Assert.Equal(new object[] { "a3", 2, "new version" }, new object[] { latest.Value.Title, latest.Version, latest.Comment });
                Assert.Equal("a2", notes.Get(id, 1).Value.Title);
                Assert.Equal(new[] { 2, 1 }, notes.GetRevisions(id).Select(r => r.Version));
                Assert.Equal("a3", notes[id].Title);
                Assert.Null(notes.Get("000000000000000000000000"));
                using (var content = notes.OpenContentRead(notes.Get(id, 1)))
                using (var copy = new MemoryStream())
                {
                    content.CopyTo(copy);
                    Assert.Equal(new byte[] { 1, 2, 3 }, copy.ToArray());
                }

                var byName = session.GetCollection("notes");
                Assert.Equal("b", byName.Get(other).Value.Value<string>("Title"));
                byName.Add(JObject.Parse("{\"Title\":\"c\"}"));
                Assert.Equal(3, notes.Count);
                Assert.Equal(new[] { "a3", "b", "c" }, notes.Scan().Select(e => e.Value.Title).OrderBy(t => t));

                Assert.Equal(1, notes.Remove(JObject.Parse("{\"Title\":\"c\"}")));
                notes.Remove(other);
                Assert.Throws<DocumentNotFoundException>(() => notes.Remove(other));
                Assert.Equal(new[] { "a3" }, notes.Scan().Select(e => e.Value.Title));
            }
        }

        [Fact]
        public void SelectorsFindDocuments()
        {
            using (var engine = Build())
            using (var session = engine.OpenSession(Users.LocalAdmin))
            {
                var notes = session.GetCollection<Note>();
                notes.Add(new Note { Title = "Apple", Stars = 5, Tags = new[] { "red", "sweet" } });
                notes.Add(new Note { Title = "lemon", Stars = 2, Tags = new[] { "yellow" } });
                notes.Add(new Note { Title = "Cherry", Stars = 4, Tags = new[] { "red" } });
                Func<string, string[]> find = json => notes.Find(JObject.Parse(json)).Select(e => e.Value.Title).OrderBy(t => t).ToArray();

                Assert.Equal(new[] { "Apple", "Cherry" }, find("{\"Stars\":{\"$gte\":4}}"));
                Assert.Equal(new[] { "lemon" }, find("{\"$not\":{\"Tags\":{\"$in\":[\"red\"]}}}"));
                Assert.Equal(new[] { "Apple", "lemon" }, find("{\"$or\":[{\"Title\":{\"$eqi\":\"apple\"}},{\"Stars\":{\"$lt\":3}}]}"));
                Assert.Equal(new[] { "Apple" }, find("{\"$and\":[{\"Tags\":{\"$all\":[\"red\",\"sweet\"]}},{\"Tags\":{\"$size\":2}}]}"));
                Assert.Equal(new[] { "Cherry", "lemon" }, find("{\"Title\":{\"$nin\":[\"Apple\"]}}"));
                Assert.Equal(new[] { "Cherry" }, find("{\"Tags\":{\"$elemMatch\":{\"$eq\":\"red\"}},\"Title\":{\"$regex\":\"^ch\"}}"));
                Assert.Equal(new[] { "lemon" }, find("{\"Title\":{\"$like\":\"l_m%\"},\"Stars\":{\"$ne\":4}}"));
                Assert.Equal(new[] { "Apple", "Cherry" }, find("{\"Title\":{\"$in\":{\"$select\":{\"$distinct\":\"notes.Title\"}}},\"Tags\":{\"$in\":[\"red\"]}}"));
            }
        }

        [Fact]
        public void PatchesChangeJsonDocuments()
        {
            var doc = JObject.Parse("{\"a\":1,\"b\":2,\"c\":3,\"list\":[1,2],\"items\":[{\"n\":\"x\"},{\"n\":\"y\"}]}");
            var patched = CaltaBex.Impl.PatchImpl.ApplyPatch(doc, JObject.Parse(
                "{\"$set\":{\"a\":10},\"$unset\":{\"b\":1},\"$rename\":{\"c\":\"d\"},\"$push\":{\"list\":4},\"$pull\":{\"items\":{\"n\":\"x\"}}}"));
            Assert.Equal("{\"a\":10,\"list\":[1,2,4],\"items\":[{\"n\":\"y\"}],\"d\":3}", patched.ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal(new[] { 2, 4 }, CaltaBex.Impl.PatchImpl.ApplyPatch(patched, JObject.Parse("{\"$pop\":{\"list\":-1}}"))["list"].Values<int>());
            Assert.Equal(1, doc.Value<int>("a"));
        }
    }
}
