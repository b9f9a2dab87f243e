/*
 * Exercises a document store end to end through its engine, sessions and collections, with Note as
 * the one document type these tests register. Each test calls Build, which opens the store file in
 * a folder unique to the test-class instance, creates the "notes" collection in a root session as
 * the local administrator and returns the engine. The test then opens its own sessions and
 * disposes them before the engine. xUnit makes a new instance for each test, so stores never mix,
 * and Dispose deletes the folder afterwards. Calling Build a second time in one test reopens the
 * same file, which the import and temporary-document tests rely on.
 */
using System;
using System.IO;
using System.Linq;
using CaltaBex.Common;
using CaltaBex.Documents;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.Documents
{
    /// <summary>
    /// Stored as a JSON document whose member names are the names used in the selector strings and
    /// trigger lookups below ("Title", "Stars", "Tags"), so renaming a property breaks those tests
    /// without a compile error.
    /// </summary>
    public class Note
    {
        public string Title { get; set; }
        public int Stars { get; set; }
        public string[] Tags { get; set; }
    }

    public sealed class EngineTests : IDisposable
    {
        /// <summary>
        /// Guid format "N" gives 32 hex digits with no dashes, so each instance, and with it each
        /// test, gets its own folder under the temp path.
        /// </summary>
        readonly string _folder = Path.Combine(Path.GetTempPath(), "engine-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// CreateNew is true only while store.db is missing, so the first call in a test makes a
        /// new store and a later call reopens it with its data. configure runs after Note is
        /// registered and before Build, so a test can add triggers or set options on the builder.
        /// The root session creates "notes" on every call, reopening included, and the tests expect
        /// that to succeed on a store that already has the collection.
        /// </summary>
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

        /// <summary>
        /// Called by xUnit after each test, and also in the middle of
        /// ExportedDataImportsIntoAnotherStore to start again from an empty store; the Exists check
        /// lets a call find the folder already gone.
        /// </summary>
        public void Dispose()
        {
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Changes count only once ApplyChanges runs: "dropped" was inserted after the last apply,
        /// so disposing the session discards it. joe, made with no roles, sees none of the admin's
        /// notes when the admin session impersonates him, while GetCurrentUser reports him as the
        /// user.
        /// </summary>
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

        /// <summary>
        /// Versions as the test expects them: Add makes version 1 with content 1,2,3 and comment
        /// "first"; Update with false overwrites version 1 in place (title "a2", comment "in
        /// place"); Update with true adds version 2 ("a3"). Get without a version gives the newest,
        /// GetRevisions lists newest first, and version 1 still reads bytes 1,2,3 because both
        /// updates passed null content.
        /// </summary>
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

                // The 2 expected below is the version number, not Stars, which is 3 in the latest
                // document.
                var latest = notes.Get(id);
                Assert.Equal(new object[] { "a3", 2, "new version" }, new object[] { latest.Value.Title, latest.Version, latest.Comment });
                Assert.Equal("a2", notes.Get(id, 1).Value.Title);
                Assert.Equal("in place", notes.Get(id, 1).Comment);
                Assert.Equal(new[] { 2, 1 }, notes.GetRevisions(id).Select(r => r.Version));
                Assert.Equal("a3", notes[id].Title);
                // An id of 24 zeros names no document; Get answers null for it rather than
                // throwing, unlike Remove of a missing id further down.
                Assert.Null(notes.Get("000000000000000000000000"));
                using (var content = notes.OpenContentRead(notes.Get(id, 1)))
                using (var copy = new MemoryStream())
                {
                    content.CopyTo(copy);
                    Assert.Equal(new byte[] { 1, 2, 3 }, copy.ToArray());
                }

                // The same collection opened by name hands out JSON values; documents added either
                // way are counted together, so Count is 3 (a3, b and c).
                var byName = session.GetCollection("notes");
                Assert.Equal("b", byName.Get(other).Value.Value<string>("Title"));
                byName.Add(JObject.Parse("{\"Title\":\"c\"}"));
                Assert.Equal(3, notes.Count);
                Assert.Equal(new[] { "a3", "b", "c" }, notes.Scan().Select(e => e.Value.Title).OrderBy(t => t));

                // Remove with a JSON selector returns how many documents matched (1, the "c"
                // note), while Remove by id throws DocumentNotFoundException once that document is
                // gone.
                Assert.Equal(1, notes.Remove(JObject.Parse("{\"Title\":\"c\"}")));
                notes.Remove(other);
                Assert.Throws<DocumentNotFoundException>(() => notes.Remove(other));
                Assert.Equal(new[] { "a3" }, notes.Scan().Select(e => e.Value.Title));
            }
        }

        /// <summary>
        /// Data for the selectors: Apple with 5 stars and tags red and sweet, lemon with 2 and
        /// yellow, Cherry with 4 and red. find sorts the matching titles, so the order in which the
        /// store returns them doesn't matter.
        /// </summary>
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

                // $gte 4 keeps Apple (5) and Cherry (4); $not around $in [red] leaves only lemon,
                // the one note with no red tag.
                Assert.Equal(new[] { "Apple", "Cherry" }, find("{\"Stars\":{\"$gte\":4}}"));
                Assert.Equal(new[] { "lemon" }, find("{\"$not\":{\"Tags\":{\"$in\":[\"red\"]}}}"));
                // $eqi compares ignoring case, so "apple" finds Apple, and $or adds lemon through
                // Stars 2 < 3.
                Assert.Equal(new[] { "Apple", "lemon" }, find("{\"$or\":[{\"Title\":{\"$eqi\":\"apple\"}},{\"Stars\":{\"$lt\":3}}]}"));
                // $all needs both red and sweet and $size needs exactly two tags, which only Apple
                // has.
                Assert.Equal(new[] { "Apple" }, find("{\"$and\":[{\"Tags\":{\"$all\":[\"red\",\"sweet\"]}},{\"Tags\":{\"$size\":2}}]}"));
                // An int field against a long or double constant, as an array element meets one.
                Assert.True(CaltaBex.Impl.QueryMethods.GreaterThan(4, 3.5) && CaltaBex.Impl.QueryMethods.LessThan(4, 5L));
                Assert.Equal(new[] { "Cherry", "lemon" }, find("{\"Title\":{\"$nin\":[\"Apple\"]}}"));
                // Every member of one selector object must hold: Apple and Cherry both have a red
                // tag, but only Cherry fits "^ch", and finding it with a capital C means the test
                // expects $regex to ignore case.
                Assert.Equal(new[] { "Cherry" }, find("{\"Tags\":{\"$elemMatch\":{\"$eq\":\"red\"}},\"Title\":{\"$regex\":\"^ch\"}}"));
                // $like matches "lemon" as l, one character, m, then any rest; neither other title
                // starts that way.
                Assert.Equal(new[] { "lemon" }, find("{\"Title\":{\"$like\":\"l_m%\"},\"Stars\":{\"$ne\":4}}"));
                // The $select/$distinct subquery yields every title in "notes", so the $in on
                // Title passes for all three notes and the red-tag condition alone leaves Apple
                // and Cherry.
                Assert.Equal(new[] { "Apple", "Cherry" }, find("{\"Title\":{\"$in\":{\"$select\":{\"$distinct\":\"notes.Title\"}}},\"Tags\":{\"$in\":[\"red\"]}}"));
            }
        }

        /// <summary>
        /// ApplyPatch returns a changed copy, as the last assert shows with doc still holding a =
        /// 1. Worked through: $set makes a 10, $unset drops b, $rename moves c's 3 to a new member
        /// d placed last, $push appends 4 to list, and $pull removes the item whose n is "x".
        /// </summary>
        [Fact]
        public void PatchesChangeJsonDocuments()
        {
            var doc = JObject.Parse("{\"a\":1,\"b\":2,\"c\":3,\"list\":[1,2],\"items\":[{\"n\":\"x\"},{\"n\":\"y\"}]}");
            var patched = CaltaBex.Impl.PatchImpl.ApplyPatch(doc, JObject.Parse(
                "{\"$set\":{\"a\":10},\"$unset\":{\"b\":1},\"$rename\":{\"c\":\"d\"},\"$push\":{\"list\":4},\"$pull\":{\"items\":{\"n\":\"x\"}}}"));
            Assert.Equal("{\"a\":10,\"list\":[1,2,4],\"items\":[{\"n\":\"y\"}],\"d\":3}", patched.ToString(Newtonsoft.Json.Formatting.None));
            // $pop with -1 takes the first element, so [1,2,4] becomes [2,4].
            Assert.Equal(new[] { 2, 4 }, CaltaBex.Impl.PatchImpl.ApplyPatch(patched, JObject.Parse("{\"$pop\":{\"list\":-1}}"))["list"].Values<int>());
            Assert.Equal(1, doc.Value<int>("a"));
        }

        /// <summary>
        /// ann's Editors role grants Read and Create on "notes", carol's Readers role grants Read
        /// on "$root", and bob has no role; the admin's note "secret" is the document each of them
        /// tries.
        /// </summary>
        [Fact]
        public void RolesAndAccessListsDecideWhoMayDoWhat()
        {
            using (var engine = Build())
            {
                var ann = Users.Create("ann", "ann-key", null, new[] { "Editors" });
                var bob = Users.Create("bob", "bob-key", null, new string[0]);
                var carol = Users.Create("carol", "carol-key", null, new[] { "Readers" });
                DocumentId secret;
                using (var admin = engine.OpenSession(Users.LocalAdmin))
                {
                    admin.GetCollection<Role>().Add(new Role("Editors", new Permission("notes", Operations.Read | Operations.Create)));
                    admin.GetCollection<Role>().Add(new Role("Readers", new Permission("$root", Operations.Read)));
                    secret = admin.Insert(new Note { Title = "secret" });
                    admin.ApplyChanges();
                    // Built-in roles sit beside the two added here; per-user roles, whose names
                    // start with Role.UserRolePrefix, are filtered out, which keeps the list from
                    // depending on which users exist. Removing the role stored under id "2" is
                    // expected to be refused even to the administrator.
                    Assert.Equal(new[] { "Administrator", "Anonymous", "Editors", "Everyone", "Readers" },
                        admin.GetCollection<Role>().Scan().Select(r => r.Value.Name).Where(n => !n.StartsWith(Role.UserRolePrefix)).OrderBy(n => n));
                    Assert.Throws<AccessDeniedException>(() => admin.GetCollection<Role>().Remove("2"));
                }
                using (var session = engine.OpenSession(ann))
                {
                    // A note ann inserts gets an access list of one entry, her own user role with
                    // every operation; she also sees "secret" through her role's Read on "notes".
                    var own = session.Insert(new Note { Title = "mine" });
                    session.ApplyChanges();
                    Assert.Equal(new[] { "mine", "secret" }, session.GetCollection<Note>().Scan().Select(e => e.Value.Title).OrderBy(t => t));
                    Assert.Equal(new[] { ann.UserRole() }, session.GetCollection<Note>().RetrieveAcl(own).Select(e => e.Role));
                    Assert.Equal(Operations.All, session.GetCollection<Note>().RetrieveAcl(own).Single().Operations);
                }
                using (var session = engine.OpenSession(bob))
                {
                    // With no grant bob sees nothing and Count agrees with what he can read;
                    // inserting, reading an access list and replacing one are all denied.
                    Assert.Empty(session.GetCollection<Note>().Scan());
                    Assert.Equal(0, session.GetCollection<Note>().Count);
                    Assert.Throws<AccessDeniedException>(() => session.Insert(new Note { Title = "no" }));
                    Assert.Throws<AccessDeniedException>(() => session.GetCollection<Note>().RetrieveAcl(secret));
                    Assert.Throws<AccessDeniedException>(() => session.GetCollection<Note>().ReplaceAcl(secret, new AccessControlEntry[0]));
                }
                using (var admin = engine.OpenSession(Users.LocalAdmin))
                {
                    // Grants bob Read on "secret" alone; his next session reports Read as the
                    // effective operations, counts one note and still may not update it.
                    admin.GetCollection<Note>().ReplaceAcl(secret, new[] { new AccessControlEntry(bob.UserRole(), Operations.Read) });
                    admin.ApplyChanges();
                }
                using (var session = engine.OpenSession(bob))
                {
                    var notes = session.GetCollection<Note>();
                    Assert.Equal(Operations.Read, notes.Get(secret).EffectiveOps);
                    Assert.Equal(1, notes.Count);
                    Assert.Throws<AccessDeniedException>(() => notes.Update(secret, new Note { Title = "changed" }));
                }
                // Reading everything grants no other operation on a document.
                using (var session = engine.OpenSession(carol))
                {
                    Assert.Equal("secret", session.GetCollection<Note>().Get(secret).Value.Title);
                    Assert.Throws<AccessDeniedException>(() => session.GetCollection<Note>().Remove(secret));
                }
            }
        }

        /// <summary>
        /// Each trigger logs into a shared list, and the expected list fixes their order: before
        /// then after for insert, update, access-list change and delete, with the old and new
        /// documents given as JSON. A before-delete trigger that throws stops the delete: the
        /// exception reaches the caller, the document stays and no after-delete entry is logged.
        /// Triggers fire as each call runs, with no ApplyChanges anywhere in this test.
        /// </summary>
        [Fact]
        public void TriggersRunAroundEveryChange()
        {
            var log = new System.Collections.Generic.List<string>();
            using (var engine = Build(b => b.WithTriggers(t =>
            {
                t.BeforeInsert<Note>(a => log.Add("before insert " + a.New.Value.Value<string>("Title")));
                t.AfterInsert<Note>(a => log.Add("after insert"));
                t.BeforeUpdate<Note>(a => log.Add("before update " + a.Old.Value.Value<string>("Title") + ">" + a.New.Value.Value<string>("Title")));
                t.AfterUpdate<Note>(a => log.Add("after update"));
                // The owner's own entry stays beside the new one.
                t.BeforeAclUpdate<Note>(a => log.Add("before acl " + a.NewAcl.Length));
                t.AfterAclUpdate<Note>(a => log.Add("after acl"));
                t.BeforeDelete<Note>(a =>
                {
                    if (a.Old.Value.Value<string>("Title") == "kept") throw new InvalidOperationException("kept");
                    log.Add("before delete");
                });
                t.AfterDelete<Note>(a => log.Add("after delete"));
                // Triggers work on the built-in Role type as well; adding "Guests" logs the last
                // entry.
                t.AfterInsert<Role>(a => log.Add("after insert role " + a.New.Value.Value<string>("Name")));
            })))
            using (var session = engine.OpenSession(Users.LocalAdmin))
            {
                var notes = session.GetCollection<Note>();
                var id = notes.Add(new Note { Title = "a" });
                notes.Update(id, new Note { Title = "b" });
                notes.ReplaceAcl(id, new[] { new AccessControlEntry("Everyone", Operations.Read) });
                notes.Remove(id);
                var kept = notes.Add(new Note { Title = "kept" });
                Assert.Throws<InvalidOperationException>(() => notes.Remove(kept));
                Assert.NotNull(notes.Get(kept));
                session.GetCollection<Role>().Add(new Role("Guests"));
                Assert.Equal(new[] { "before insert a", "after insert", "before update a>b", "after update", "before acl 2", "after acl",
                    "before delete", "after delete", "before insert kept", "after insert", "after insert role Guests" }, log);
            }
        }

        /// <summary>
        /// A new store has no database version and reports Maintenance as the string "false"; the
        /// second SetDbVersion replaces the first, so joe, who is no administrator, reads 5.
        /// </summary>
        [Fact]
        public void SystemDataHoldsTheDatabaseVersion()
        {
            DocumentId writers;
            using (var engine = Build())
            {
                using (var root = engine.OpenSession<IRootSession>(Users.LocalAdmin))
                {
                    Assert.Null(root.DbVersion());
                    Assert.Equal("false", root.SysData(SysValue.Maintenance));
                    root.SetDbVersion(4);
                    root.SetDbVersion(5);
                    writers = root.GetCollection<Role>().Add(new Role("Writers", new Permission("$roles", Operations.Create)));
                    root.ApplyChanges();
                }
                // Creating is no right to change.
                var joe = Users.Create("joe", "joe", null, new[] { "Writers" });
                using (var session = engine.OpenSession(joe))
                {
                    Assert.Equal(5, session.DbVersion());
                    // Updating system data as joe must fail with some CaltaBexException; ThrowsAny
                    // also accepts types derived from it, where Throws needs the exact type.
                    Assert.ThrowsAny<CaltaBexException>(() => session.GetCollection<SystemData>().Update("1", new SystemData(SysValue.Maintenance, "true", null)));
                    Assert.Throws<AccessDeniedException>(() => session.GetCollection<Role>().Update(writers, new Role("Writers")));
                }
            }
        }

        /// <summary>
        /// The store written here holds one note with two versions: version 1 ("first", content
        /// byte 7, comment "c1") and version 2 ("second", comment "c2"). Both exports, plain JSON
        /// and zipped, are then imported into a fresh store each, and the same id must bring back
        /// both versions, the comment and the content.
        /// </summary>
        [Fact]
        public void ExportedDataImportsIntoAnotherStore()
        {
            byte[] json, zip;
            DocumentId id;
            using (var engine = Build())
            using (var root = engine.OpenSession<IRootSession>(Users.LocalAdmin))
            {
                id = root.GetCollection<Note>().Add(new Note { Title = "first", Tags = new[] { "t" } }, s => s.WriteByte(7), "c1");
                root.GetCollection<Note>().Update(id, new Note { Title = "second" }, "c2", true);
                root.ApplyChanges();
                using (var output = new MemoryStream()) { root.Export(output, new ExportOptions()); json = output.ToArray(); }
                using (var output = new MemoryStream()) { root.Export(output, new ExportOptions { Zip = true }); zip = output.ToArray(); }
            }
            foreach (var export in new[] { new { Data = json, Zip = false }, new { Data = zip, Zip = true } })
            {
                // Deletes the folder so the Build below finds no store.db and creates an empty
                // store for this import.
                Dispose();
                using (var engine = Build())
                using (var root = engine.OpenSession<IRootSession>(Users.LocalAdmin))
                {
                    root.Import(new MemoryStream(export.Data), new ImportOptions { Zip = export.Zip });
                    root.ApplyChanges();
                    var notes = root.GetCollection<Note>();
                    Assert.Equal(new[] { "second", "first" }, notes.GetRevisions(id).Select(r => r.Value.Title));
                    Assert.Equal("c1", notes.Get(id, 1).Comment);
                    using (var content = notes.OpenContentRead(notes.Get(id, 1))) Assert.Equal(7, content.ReadByte());
                }
            }
            // After the loop the folder still holds the last imported store, so this Build reopens
            // it. An import may name new documents with "$" ids; the mapper lists them without the
            // "$" ("n1") and maps "$n1" in "notes" to the id of the stored document.
            using (var engine = Build())
            using (var root = engine.OpenSession<IRootSession>(Users.LocalAdmin))
            {
                var mapper = root.Import(new MemoryStream(System.Text.Encoding.UTF8.GetBytes("{\"content\":{\"notes\":[{\"Id\":\"$n1\",\"Value\":{\"Title\":\"mapped\"}}]}}")), new ImportOptions());
                root.ApplyChanges();
                Assert.Equal(new[] { "n1" }, mapper.MappedIds("notes"));
                Assert.Equal("mapped", root.GetCollection<Note>().Get(mapper.MapId("$n1", "notes")).Value.Title);
            }
        }

        /// <summary>
        /// A Temporary document stays out of Scan yet Get still finds it, so the scan shows only
        /// "stays"; ChangeStatus on an id of 24 zeros throws DocumentNotFoundException.
        /// </summary>
        [Fact]
        public void TemporaryDocumentsExpire()
        {
            DocumentId temp;
            using (var engine = Build(b => b.TemporaryExpirationPeriod = 60000))
            using (var session = engine.OpenSession(Users.LocalAdmin))
            {
                temp = session.GetCollection<Note>().Add(new Note { Title = "temp" }, null, null, DocumentStatus.Temporary);
                session.Insert(new Note { Title = "stays" });
                session.ApplyChanges();
                Assert.Equal(new[] { "stays" }, session.GetCollection<Note>().Scan().Select(e => e.Value.Title));
                Assert.Equal("temp", session.GetCollection<Note>().Get(temp).Value.Title);
                Assert.Throws<DocumentNotFoundException>(() => session.GetCollection<Note>().ChangeStatus("000000000000000000000000", DocumentStatus.Temporary));
            }
            // The daemon removes what has expired when the store closes and when it opens.
            using (var engine = Build(b => b.TemporaryExpirationPeriod = 60000))
            using (var session = engine.OpenSession(Users.LocalAdmin))
            {
                // This Build finds store.db, so CreateNew is false and it reopens the store
                // written above; temp is gone and only "stays" is counted.
                Assert.Null(session.GetCollection<Note>().Get(temp));
                Assert.Equal(1, session.GetCollection<Note>().Count);
            }
        }
    }
}
