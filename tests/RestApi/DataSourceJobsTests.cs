using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using ActiveReports.Server.Documents;
using CaltaBex.Common;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.RestApi
{
    public sealed class DataSourceJobsTests : IDisposable
    {
        readonly RunningProgram _program = new RunningProgram();

        public DataSourceJobsTests()
        {
            var file = Path.Combine(_program.Folder, "shop.db");
            var factory = DbProviderFactories.GetFactory("Mono.Data.Sqlite");
            using (var connection = factory.CreateConnection())
            {
                connection.ConnectionString = "Data Source=" + file;
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "create table orders (item text, amount integer); insert into orders values ('pen', 3), ('ink', 7), ('pad', 9), ('box', 12);";
                    command.ExecuteNonQuery();
                }
            }
            _program.Docs.GetCollection<SharedDataSource>().Add(new SharedDataSource { Name = "shop", Provider = "SQLITE", ConnectionString = "Data Source=" + file });
        }

        public void Dispose()
        {
            _program.Dispose();
        }

        Tuple<int, string> Send(HttpMethod method, string path, HttpContent content = null)
        {
            var response = _program.Send(method, "/api/datasources/" + path, content);
            return Tuple.Create((int)response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        JObject Query(string action, string json)
        {
            var answer = Send(HttpMethod.Post, "shop/query/" + action, new StringContent(json, Encoding.UTF8, "application/json"));
            Assert.Equal(200, answer.Item1);
            return JObject.Parse(answer.Item2);
        }

        [Fact]
        public void SchemaListsTheTablesAndColumns()
        {
            var schema = JObject.Parse(Send(HttpMethod.Post, "shop/schema", new FormUrlEncodedContent(new Dictionary<string, string> { { "timeout", "20000" } })).Item2);
            Assert.Equal("orders", schema["Tables"].Single().Value<string>("Name"));
            Assert.Equal(new[] { "item", "amount" }, schema["Tables"][0]["Columns"].Select(c => c.Value<string>("Name")));
        }

        [Fact]
        public void QueriesAreValidated()
        {
            Assert.True(Query("validate", "{\"CommandText\":\"select item from orders\",\"Timeout\":20000}").Value<bool>("IsValid"));
            var bad = Query("validate", "{\"CommandText\":\"select item form orders\",\"Timeout\":20000}");
            Assert.False(bad.Value<bool>("IsValid"));
            Assert.NotEmpty(bad.Value<string>("Error"));
        }

        [Fact]
        public void QueriesRunWithParametersAndALimit()
        {
            var started = Send(HttpMethod.Post, "shop/query/execute", new StringContent(
                "{\"CommandText\":\"select item, amount from orders where amount > @min order by amount\",\"Parameters\":[{\"ParameterName\":\"@min\",\"Value\":5}],\"Limit\":2}", Encoding.UTF8, "application/json"));
            Assert.Equal(202, started.Item1);
            var result = JObject.Parse(Send(HttpMethod.Get, "query/execute/" + JObject.Parse(started.Item2).Value<string>("Id") + "?timeout=20000").Item2);
            Assert.Equal(new[] { "item", "amount" }, result["Columns"].Values<string>());
            Assert.Equal("[[\"ink\",7],[\"pad\",9]]", result["Rows"].ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public void QuerySchemaNamesTheResultFields()
        {
            var fields = Query("schema", "{\"CommandText\":\"select amount, item from orders\",\"Timeout\":20000}")["Fields"];
            Assert.Equal(new[] { "amount", "item" }, fields.Select(f => f.Value<string>("Name")));
        }

        [Fact]
        public void UnknownDataSourcesAreNotFound()
        {
            Assert.Equal(404, Send(HttpMethod.Post, "nothing/query/execute", new StringContent("{\"CommandText\":\"select 1\"}")).Item1);
            Assert.Equal(404, Send(HttpMethod.Post, "nothing/schema", new StringContent("")).Item1);
        }
    }
}
