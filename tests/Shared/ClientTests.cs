/*
 * Tests the client against a LoopbackHttp stub that answers each request with a fixed status and
 * body and records the last URL. Most checks read the JSON selector that a LINQ predicate turns
 * into in the query string. Others check how QueryStringBuilder joins key and value arguments, and
 * which exception a JSON error body raises.
 */
using System;
using System.Linq;
using CaltaBex.Client;
using CaltaBex.Common;
using CaltaBex.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.Shared
{
    public class Item
    {
        public string Name { get; set; }
        public int Age { get; set; }
        public string[] Tags { get; set; }
    }

    public class ClientTests
    {
        /// <summary>
        /// Takes the text after the first '?'; with no '?', IndexOf gives -1 and the whole URL is
        /// taken, which then fails the StartsWith check.
        /// </summary>
        static JObject SentSelector(LoopbackHttp http)
        {
            var query = http.LastUrl.Substring(http.LastUrl.IndexOf('?') + 1);
            Assert.StartsWith("selector=", query);
            return JObject.Parse(Uri.UnescapeDataString(query.Substring("selector=".Length)));
        }

        [Fact]
        public void LinqPredicateBecomesTheSelectorTheServerReads()
        {
            // Every request gets this one reply: document a1 at version 2 named "ann".
            using (var http = new LoopbackHttp(_ => Tuple.Create(200, "[{\"_id\":\"a1\",\"_version\":2,\"$metadata\":{\"Created\":\"2026-01-02T00:00:00\",\"Modified\":\"2026-01-03T00:00:00\"},\"Name\":\"ann\",\"Age\":7}]")))
            {
                var items = new DocumentSession(null, http.Endpoint, "token").GetCollection<Item>();
                DocumentId[] ids = { "a1", "b2" };
                var minAge = 4;

                // minAge + 1 is computed on the client, so the selector holds $gt 5; the chained
                // && yields a nested $and.
                var found = items.Find(x => x.Id().In(ids) && x.Name.Like("a%") && x.Age > minAge + 1).ToArray();

                // The selector is sent in compact form, escaped, under the "items" path.
                Assert.Equal("/docs/items?selector=" + Uri.EscapeDataString(SentSelector(http).ToString(Newtonsoft.Json.Formatting.None)), http.LastUrl);
                Assert.Equal(JObject.Parse(@"{""$and"":[{""$and"":[{""_id"":{""$in"":[""a1"",""b2""]}},{""Name"":{""$like"":""a%""}}]},{""Age"":{""$gt"":5}}]}"), SentSelector(http), JToken.EqualityComparer);
                Assert.Equal("a1", (string)found.Single().Id);
                Assert.Equal(2, found.Single().Version);
                Assert.Equal("ann", found.Single().Value.Name);

                // Any becomes $elemMatch on $this, a negated equality becomes $ne, and RegexMatch
                // becomes $regex.
                items.Find(x => x.Tags.Any(t => t == "red") || !(x.Name == "bob") || QueryMethods.RegexMatch(x.Name, "^b")).ToArray();
                Assert.Equal(JObject.Parse(@"{""$or"":[{""$or"":[{""Tags"":{""$elemMatch"":{""$this"":""red""}}},{""Name"":{""$ne"":""bob""}}]},{""Name"":{""$regex"":""^b""}}]}"), SentSelector(http), JToken.EqualityComparer);

                // Tags.Length == 2 becomes $size 2; the stub still replies with ann.
                var names = items.AsQueryable().Where(x => x.Tags.Length == 2).ToArray().Select(x => x.Name);
                Assert.Equal(new[] { "ann" }, names);
                Assert.Equal(JObject.Parse(@"{""Tags"":{""$size"":2}}"), SentSelector(http), JToken.EqualityComparer);

                // All has no selector form and fails when Find is called.
                Assert.Throws<ArgumentException>(() => items.Find(x => x.Tags.All(t => t == "a")));

                var listed = new System.Collections.Generic.List<string> { "ann" };
                // A local list's Contains becomes $in with the list's values, while In over a
                // query becomes {"$select":"items.Name"}.
                items.Find(x => listed.Contains(x.Name) && x.Name.In(items.AsQueryable().Select(o => o.Name))).ToArray();
                Assert.Equal(JObject.Parse(@"{""$and"":[{""Name"":{""$in"":[""ann""]}},{""Name"":{""$in"":{""$select"":""items.Name""}}}]}"), SentSelector(http), JToken.EqualityComparer);
            }
        }

        [Fact]
        public void QueryStringBuilderPairsKeysWithEscapedValues()
        {
            // Arguments pair as key then value: "x y" becomes x%20y and "&" becomes %26, the pair
            // "b=1"," " yields "b=1" as written, and "d","" adds nothing.
            Assert.Equal("a=x%20y&b=1&c=%26", QueryStringBuilder.BuildQuery("a", "x y", "b=1", " ", "c", "&", "d", ""));
            // A null value leaves the query empty.
            Assert.Equal("", QueryStringBuilder.BuildQuery("comment", null));
        }

        [Fact]
        public void ErrorBodyBecomesTheTypedException()
        {
            Func<string, int, Tuple<int, string>> error = (type, status) =>
                Tuple.Create(status, new JObject { ["Error"] = "it failed", ["Type"] = type, ["Data"] = new JObject { ["ids"] = new JArray("x") } }.ToString());
            // The replies are served in order, one per request; the Type name matches whatever its
            // case, and the unknown "Whatever" raises InvalidOperationException.
            var replies = new[] { error("DocumentNotFoundException", 404), error("accessdeniedexception", 403), error("Whatever", 500) };
            var next = 0;
            using (var http = new LoopbackHttp(_ => replies[next++]))
            {
                var items = new DocumentSession(null, http.Endpoint, "token").GetCollection<Item>();

                var notFound = Assert.Throws<DocumentNotFoundException>(() => items.Get("x"));
                Assert.Equal("it failed", notFound.Message);
                // The "ids" array in Data comes back as an object array.
                Assert.Equal(new object[] { "x" }, (object[])notFound.Data["ids"]);
                Assert.Throws<AccessDeniedException>(() => items.Get("x"));
                Assert.Throws<InvalidOperationException>(() => items.Get("x"));
            }
        }
    }
}
