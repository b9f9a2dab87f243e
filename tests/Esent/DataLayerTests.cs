/*
 * Tests a table-mapping layer over an embedded database. Each test gets its own database file in a
 * fresh temp folder; the constructor creates the "people" table with five columns and four
 * indexes, and Dispose removes everything. Person is mapped to that table through attributes on
 * its constructor and properties. Seed inserts rows in one transaction and hands back the
 * still-open connection, which the calling test must dispose. The tests cover reading rows back,
 * lookups by index, updating and deleting through a filtered cursor, replacing multi-valued
 * columns, transaction isolation, write conflicts, and data surviving a reopen.
 */
using System;
using System.IO;
using System.Linq;
using CaltaBex.Common;
using CaltaBex.Esent;
using Xunit;
using static CaltaBex.Esent.Column;

namespace Tests.Esent
{
    /// <summary>
    /// Binds the class to the "people" table that the test constructor creates, so every typed
    /// cursor and query over Person reads and writes that table.
    /// </summary>
    [MapTable("people")]
    public class Person
    {
        /// <summary>
        /// The names listed match the constructor parameters one for one and in the same order, and
        /// each matches a property's column attribute below.
        /// </summary>
        [MapCtor("id,name,age,tags,photo")]
        public Person(int id, string name, int age, int[] tags, byte[] photo)
        {
            Id = id;
            Name = name;
            Age = age;
            Tags = tags;
            Photo = photo;
        }

        /// <summary>
        /// Rows are inserted with Id 0, and the autoincrement column assigns 1, 2, 3 in insert
        /// order; the tests assert those values.
        /// </summary>
        [Int("id")] public int Id { get; set; }
        [Text("name")] public string Name { get; set; }
        [Int("age")] public int Age { get; set; }
        /// <summary>
        /// Maps to the multi-valued tagged column. A row stored with no tags reads back as an empty
        /// array, not null, as the first test checks.
        /// </summary>
        [IntArray("tags")] public int[] Tags { get; set; }
        /// <summary>
        /// A tagged binary column. It reads back as null when nothing was stored.
        /// </summary>
        [Binary("photo")] public byte[] Photo { get; set; }
    }

    public sealed class DataLayerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own uniquely named
        /// folder and database file.
        /// </summary>
        readonly string _folder = Path.Combine(Path.GetTempPath(), "esent-" + Guid.NewGuid().ToString("N"));
        readonly FileInfo _file;
        EsentInstance _instance;

        public DataLayerTests()
        {
            // The file sits in a "db" subfolder under the unique folder, and Dispose deletes the
            // whole folder.
            _file = new FileInfo(Path.Combine(_folder, "db", "test.edb"));
            _instance = InstanceBuilder.NewWithDefaults(_file).Build();
            using (var connection = _instance.Create())
            using (var schema = connection.OpenSchema("people"))
            {
                // The database was just created, so the table must be new.
                // CommittedDataIsThereAfterReopening checks that this flag is false once the table
                // exists.
                Assert.True(schema.IsNew);
                // Autoincrement means inserted ids are ignored; the first row gets 1, the second
                // 2.
                schema.CreateColumn(new ColumnDefinition("id", ColumnType.Int32) { IsNotNull = true, IsAutoincrement = true });
                schema.CreateColumn(new ColumnDefinition("name", ColumnType.Text) { IsNotNull = true });
                schema.CreateColumn(new ColumnDefinition("age", ColumnType.Int32));
                // Multi-valued means one row holds several ints, and ixtags indexes each value
                // separately. A row with tags 7 and 8 is therefore found by a lookup on either
                // value.
                schema.CreateColumn(new ColumnDefinition("tags", ColumnType.Int32) { IsMultiValued = true, IsTagged = true });
                schema.CreateColumn(new ColumnDefinition("photo", ColumnType.Binary) { IsTagged = true });
                schema.CreateIndex(new IndexDefinition("ixid", "id") { IsUnique = true });
                // ixname is unique. The tests show that "ANN" finds "Ann" and that inserting "ANN"
                // next to "ann" is refused, so name keys compare without regard to case.
                schema.CreateIndex(new IndexDefinition("ixname", "name") { IsUnique = true });
                // Age descends and name ascends. For ages 20, 30, 30, 50 the key order is 50, then
                // 30 with Ann before bob, then 20.
                schema.CreateIndex(new IndexDefinition("ixage", "-age", "name"));
                schema.CreateIndex(new IndexDefinition("ixtags", "tags"));
            }
        }

        public void Dispose()
        {
            // The instance is closed before the folder is deleted so that its files are released
            // first.
            _instance.Dispose();
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Builds a Person with Id 0, which autoincrement replaces, and no photo. With no tags
        /// given, params makes the array empty, never null.
        /// </summary>
        static Person P(string name, int age, params int[] tags)
        {
            return new Person(0, name, age, tags, null);
        }

        /// <summary>
        /// Inserts every person inside one transaction and returns the open connection; the caller
        /// owns it and must dispose it. Seed() with no arguments just returns an open connection on
        /// an empty table.
        /// </summary>
        IConnection Seed(params Person[] people)
        {
            var connection = _instance.OpenConnection();
            connection.UsingTransaction(() =>
            {
                using (var cursor = connection.OpenForUpdate<Person>())
                    foreach (var person in people) cursor.Insert(person);
            });
            return connection;
        }

        [Fact]
        public void MappedRowsReadBackAsInserted()
        {
            // ann is inserted first and gets id 1; bob, built by P, gets id 2 with no photo and no
            // tags.
            using (var connection = Seed(new Person(0, "ann", 30, new[] { 1, 2 }, new byte[] { 9, 8 }), P("bob", 40)))
            using (var cursor = connection.Open<Person>())
            {
                Assert.True(cursor.MoveNext());
                var ann = cursor.Current;
                Assert.Equal(new object[] { 1, "ann", 30, (byte)9 }, new object[] { ann.Id, ann.Name, ann.Age, ann.Photo[0] });
                Assert.Equal(new[] { 1, 2 }, ann.Tags);
                Assert.True(cursor.MoveNext());
                Assert.Equal(2, cursor.Current.Id);
                Assert.Null(cursor.Current.Photo);
                Assert.Empty(cursor.Current.Tags);
                Assert.False(cursor.MoveNext());

                // The projection runs the lambda on each row. The range pulls exactly two values,
                // and any read past the end would show up as null.
                using (var names = connection.Open<Person, string>(p => p.Name + "!"))
                    Assert.Equal(new[] { "ann!", "bob!" }, Enumerable.Range(0, 2).Select(_ => names.MoveNext() ? names.Current : null));
                // A projection that reads no column.
                using (var none = connection.Open<Person, string>(p => string.Empty))
                    Assert.True(none.MoveNext() && none.Current == "");
            }
        }

        [Fact]
        public void IndexesFindRowsInKeyOrder()
        {
            // The cast exposes Query. Seeded rows are cy 20 [7], Ann 30 [7,8], bob 30 [], and dee
            // 50 [8].
            using (var connection = (Connection)Seed(P("cy", 20, 7), P("Ann", 30, 7, 8), P("bob", 30), P("dee", 50, 8)))
            {
                // Unique name lookup with different letter case still finds the row.
                Assert.Equal(new[] { "Ann" }, connection.Query<Person>().Equals("ixname", "ANN").ToEnumerable().Select(p => p.Name));
                // "-age" descends, the name breaks ties, so 30s come before 20 and Ann before bob.
                Assert.Equal(new[] { "Ann", "bob", "cy" },
                    connection.Query<Person>().Between("ixage", new object[] { 30, "" }, new object[] { 10, "zzz" }).ToEnumerable().Select(p => p.Name));
                // Tag 7 matches cy and Ann, and tag 8 matches Ann and dee. Ann appears only once
                // even though both keys match her. The result is sorted because the assertion does
                // not depend on the order rows come back.
                Assert.Equal(new[] { "Ann", "cy", "dee" },
                    connection.Query<Person>().In("ixtags", new object[] { 7, 8 }).ToEnumerable().Select(p => p.Name).OrderBy(n => n));
                // Tag 8 gives Ann and dee; the age range from (40,"") to (25,"z") keeps only the
                // 30s, Ann and bob. Only Ann is in both sets, since dee's 50 falls outside the
                // range.
                Assert.Equal(new[] { "Ann" },
                    connection.Query<Person>().Equals("ixtags", 8).Between("ixage", new object[] { 40, "" }, new object[] { 25, "z" }).ToEnumerable().Select(p => p.Name));
                // FilterBetween takes the start key parts followed by the end key parts, here
                // (30,"") to (25,"zzz"). That yields Ann then bob, and cy's 20 lies past the end.
                using (var all = connection.Open<Person>())
                using (var filtered = all.FilterBetween("ixage", 30, "", 25, "zzz"))
                {
                    Assert.True(filtered.MoveNext());
                    Assert.Equal("Ann", filtered.Current.Name);
                    Assert.True(filtered.MoveNext());
                    Assert.Equal("bob", filtered.Current.Name);
                    Assert.False(filtered.MoveNext());
                }
                // A filter with no matching key gives a cursor whose first MoveNext is false.
                using (var all = connection.Open<Person>())
                using (var none = all.FilterEquals("ixname", "zed"))
                    Assert.False(none.MoveNext());
            }
        }

        [Fact]
        public void UpdatesAndDeletesWhereCurrentWhileIterating()
        {
            // Three rows share age 30, so the filters below must single out rows by both key
            // parts.
            using (var connection = Seed(P("ann", 30), P("bob", 30), P("cy", 30), P("dee", 40)))
            {
                connection.UsingTransaction(() =>
                {
                    // Giving both parts of the ixage key, (30,"bob"), selects exactly one row.
                    using (var all = connection.Open<Person>())
                    using (var thirties = all.FilterEquals("ixage", 30, "bob"))
                    using (var update = connection.OpenForUpdate<Person>())
                    {
                        Assert.True(thirties.MoveNext());
                        // The separate update cursor rewrites the row the filter is positioned on.
                        // The ref lambda changes only Age, so bob becomes 31.
                        update.UpdateWhereCurrentOf(thirties, (ref Person p) => p.Age = 31);
                        Assert.False(thirties.MoveNext());
                    }
                    // In descending order the range covers bob at 31, then ann and cy at 30. dee
                    // at 40 comes before the start and is left untouched.
                    using (var all = connection.Open<Person>())
                    using (var range = all.FilterBetween("ixage", 31, "", 30, "zz"))
                    using (var update = connection.OpenForUpdate<Person>())
                    {
                        while (range.MoveNext())
                        {
                            // Rows are deleted or rewritten while the same filter keeps moving;
                            // the final check shows ann gone, BOB and CY uppercased, and dee
                            // unchanged.
                            if (range.Current.Name == "ann") update.DeleteWhereCurrentOf(range);
                            else update.UpdateWhereCurrentOf(range, (ref Person p) => p.Name = p.Name.ToUpperInvariant());
                        }
                    }
                });
                Assert.Equal(new[] { "BOB:31", "CY:30", "dee:40" },
                    ((Connection)connection).Query<Person>().ToEnumerable().Select(p => p.Name + ":" + p.Age));
            }
        }

        [Fact]
        public void MultiValuedColumnsAreReplacedOnUpdate()
        {
            // ann starts with tags 1, 2 and 3.
            using (var connection = Seed(P("ann", 30, 1, 2, 3)))
            {
                connection.UsingTransaction(() =>
                {
                    using (var cursor = connection.OpenForUpdate<Person>())
                    {
                        Assert.True(cursor.MoveNext());
                        // Assigning a new array replaces all the stored values rather than adding
                        // to them.
                        cursor.Update((ref Person p) => p.Tags = new[] { 5 });
                    }
                });
                var query = ((Connection)connection).Query<Person>();
                // The index now holds 5 for this row, and the lookup on 2 below finds nothing, so
                // the old tag values were removed from ixtags as well.
                Assert.Equal(new[] { 5 }, query.Equals("ixtags", 5).ToEnumerable().Single().Tags);
                Assert.Empty(((Connection)connection).Query<Person>().Equals("ixtags", 2).ToEnumerable());
            }
        }

        [Fact]
        public void RolledBackWorkLeavesNothingAndUncommittedRowsStayPrivate()
        {
            // Seed() with no rows just supplies a connection. second is a separate connection on
            // the same instance.
            using (var first = Seed())
            using (var second = _instance.OpenConnection())
            {
                using (var tx = first.BeginTransaction())
                {
                    using (var cursor = first.OpenForUpdate<Person>()) cursor.Insert(P("ann", 30));
                    // first sees its own uncommitted insert, while second sees none until a
                    // commit.
                    Assert.Single(((Connection)first).Query<Person>().ToEnumerable());
                    Assert.Empty(((Connection)second).Query<Person>().ToEnumerable());
                    tx.Rollback();
                }
                // After the rollback, even the connection that inserted the row no longer sees it.
                Assert.Empty(((Connection)first).Query<Person>().ToEnumerable());

                using (var tx = first.BeginTransaction())
                {
                    using (var cursor = first.OpenForUpdate<Person>()) cursor.Insert(P("bob", 30));
                    tx.Commit();
                }
                // A committed insert becomes visible to the other connection.
                Assert.Equal("bob", ((Connection)second).Query<Person>().ToEnumerable().Single().Name);
                // Outside a transaction, an insert through an update cursor throws
                // NotSupportedException.
                Assert.Throws<NotSupportedException>(() => first.OpenForUpdate<Person>().Insert(P("cy", 1)));
            }
        }

        [Fact]
        public void ConflictingWritesFailWithConcurrencyException()
        {
            // Each connection runs its own open transaction, so first's uncommitted update is in
            // place while second tries to write.
            using (var first = Seed(P("ann", 30)))
            using (var second = _instance.OpenConnection())
            using (var tx1 = first.BeginTransaction())
            using (var tx2 = second.BeginTransaction())
            {
                using (var cursor = first.OpenForUpdate<Person>())
                {
                    Assert.True(cursor.MoveNext());
                    // ann is the only row, so this updates it inside tx1 without committing.
                    cursor.Update((ref Person p) => p.Age = 31);
                    // A second row with a name taken in the same session breaks the unique index.
                    Assert.Throws<ConcurrencyException>(() => cursor.Insert(P("ANN", 1)));
                }
                using (var cursor = second.OpenForUpdate<Person>())
                {
                    Assert.True(cursor.MoveNext());
                    // Writing the row tx1 changed, or inserting a second "ann", both throw
                    // ConcurrencyException while tx1 is open.
                    Assert.Throws<ConcurrencyException>(() => cursor.Update((ref Person p) => p.Age = 32));
                    Assert.Throws<ConcurrencyException>(() => cursor.Insert(P("ann", 5)));
                }
                tx1.Commit();
                // After tx1 commits, second reads 31, so its refused update to 32 left nothing
                // behind.
                Assert.Equal(31, ((Connection)second).Query<Person>().ToEnumerable().Single().Age);
            }
        }

        [Fact]
        public void CommittedDataIsThereAfterReopening()
        {
            // The empty using block disposes the seeded connection at once, after Seed's
            // transaction has committed the rows.
            using (Seed(P("ann", 30, 4), P("bob", 40))) { }
            // Disposing releases the file so that a new instance can open it below; Dispose then
            // disposes that replacement.
            _instance.Dispose();
            Assert.True(_file.Exists);

            _instance = InstanceBuilder.NewWithDefaults(_file).Build();
            using (var connection = (Connection)_instance.OpenConnection())
            {
                // bob was stored without tags, so joining his empty array gives "bob:".
                Assert.Equal(new[] { "ann:4", "bob:" }, connection.Query<Person>().ToEnumerable().Select(p => p.Name + ":" + string.Join(",", p.Tags)));
                connection.UsingTransaction(() =>
                {
                    using (var cursor = connection.OpenForUpdate<Person>()) cursor.Insert(P("cy", 1));
                });
                // The autoincrement counter goes on from where it was.
                Assert.Equal(3, connection.Query<Person>().Equals("ixname", "cy").ToEnumerable().Single().Id);
                // Opening an existing table reports IsNew false, unlike the first open in the
                // constructor.
                using (var schema = connection.OpenSchema("people")) Assert.False(schema.IsNew);
            }
        }
    }
}
