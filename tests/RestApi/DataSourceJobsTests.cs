/*
 * Exercises the data source endpoints with two test classes. DataSourceJobsTests writes an SQLite
 * file with a four-row orders table into the program's folder and registers it as the shared data
 * source "shop". It then checks the table schema, query validation, running a parameterized query
 * with a row limit, the fields of a query result, and 404 for unknown sources.
 * StoredProcedureParametersTests builds a PostgreSQL database and role through psql, registers
 * them as "ferries", checks how a function's parameters are reported, and drops both in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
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
            // The factory is looked up by provider invariant name, so that provider must be
            // registered for the tests to run.
            var factory = DbProviderFactories.GetFactory("Mono.Data.Sqlite");
            using (var connection = factory.CreateConnection())
            {
                connection.ConnectionString = "Data Source=" + file;
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    // The amounts are 3, 7, 9 and 12, which the parameter and limit test relies
                    // on.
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

        /// <summary>
        /// Paths are relative to /api/datasources/. The result holds the status code and the raw
        /// body, so callers can check either.
        /// </summary>
        Tuple<int, string> Send(HttpMethod method, string path, HttpContent content = null)
        {
            var response = _program.Send(method, "/api/datasources/" + path, content);
            return Tuple.Create((int)response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Asserts HTTP 200 before parsing, so failures show up here rather than as JSON parse
        /// errors.
        /// </summary>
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
            // The misspelled keyword still gives HTTP 200, but with IsValid false and a non-empty
            // error text.
            var bad = Query("validate", "{\"CommandText\":\"select item form orders\",\"Timeout\":20000}");
            Assert.False(bad.Value<bool>("IsValid"));
            Assert.NotEmpty(bad.Value<string>("Error"));
        }

        [Fact]
        public void QueriesRunWithParametersAndALimit()
        {
            // Execution runs as a job: the POST answers 202 with a job Id, and the rows are
            // fetched with a GET on that Id plus a timeout.
            var started = Send(HttpMethod.Post, "shop/query/execute", new StringContent(
                "{\"CommandText\":\"select item, amount from orders where amount > @min order by amount\",\"Parameters\":[{\"ParameterName\":\"@min\",\"Value\":5}],\"Limit\":2}", Encoding.UTF8, "application/json"));
            Assert.Equal(202, started.Item1);
            var result = JObject.Parse(Send(HttpMethod.Get, "query/execute/" + JObject.Parse(started.Item2).Value<string>("Id") + "?timeout=20000").Item2);
            Assert.Equal(new[] { "item", "amount" }, result["Columns"].Values<string>());
            // amount > 5 matches ink 7, pad 9 and box 12 in ascending order, and Limit 2 keeps
            // only the first two.
            Assert.Equal("[[\"ink\",7],[\"pad\",9]]", result["Rows"].ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public void QuerySchemaNamesTheResultFields()
        {
            // Field order follows the select list, with amount before item, not the table's column
            // order.
            var fields = Query("schema", "{\"CommandText\":\"select amount, item from orders\",\"Timeout\":20000}")["Fields"];
            Assert.Equal(new[] { "amount", "item" }, fields.Select(f => f.Value<string>("Name")));
        }

        [Fact]
        public void UnknownDataSourcesAreNotFound()
        {
            // Both the query and schema routes answer 404 for a name that is not registered.
            Assert.Equal(404, Send(HttpMethod.Post, "nothing/query/execute", new StringContent("{\"CommandText\":\"select 1\"}")).Item1);
            Assert.Equal(404, Send(HttpMethod.Post, "nothing/schema", new StringContent("")).Item1);
        }
    }

    /// <summary>
    /// A shared data source on PostgreSQL, through Npgsql. The test runs its SQL with psql as the
    /// server's OS user (postgres), so it needs the local server that .ci/run starts, and root.
    /// </summary>
    public sealed class StoredProcedureParametersTests : IDisposable
    {
        readonly RunningProgram _program = new RunningProgram();

        public StoredProcedureParametersTests()
        {
            // Dropping with force first lets setup succeed even if a database or role of that name
            // is left over.
            Psql("postgres", "drop database if exists ferries_test with (force); drop role if exists ferries_test; create role ferries_test login password 'ferries_test'; create database ferries_test owner ferries_test;");
            // The function takes two input parameters and one out parameter, and returns a set of
            // times.
            Psql("ferries_test", "set role ferries_test; create table sailings (from_port text, seats int, departs time);"
                + " create function sailings_from(from_port text, min_seats int, out departs time) returns setof time language sql"
                + " as 'select departs from sailings where sailings.from_port = $1 and seats >= $2';");
            _program.Docs.GetCollection<SharedDataSource>().Add(new SharedDataSource { Name = "ferries", Provider = "Npgsql", ConnectionString = "Host=localhost;Database=ferries_test;Username=ferries_test;Password=ferries_test" });
        }

        public void Dispose()
        {
            _program.Dispose();
            // The program is disposed before the database and role are dropped.
            Psql("postgres", "drop database ferries_test with (force); drop role ferries_test;");
        }

        static void Psql(string database, string sql)
        {
            // runuser runs psql as the postgres OS user, and the SQL is fed through stdin.
            // ON_ERROR_STOP=1 makes psql exit non-zero on the first error, which the assertion
            // below catches; -X skips the startup file and -q suppresses chatter.
            var psql = Process.Start(new ProcessStartInfo("runuser", "-u postgres -- psql -X -q -v ON_ERROR_STOP=1 -d " + database) { UseShellExecute = false, RedirectStandardInput = true });
            // Raising client_min_messages hides notices such as those from "if exists" drops.
            // Closing stdin ends the psql session.
            psql.StandardInput.Write("set client_min_messages to warning; " + sql);
            psql.StandardInput.Close();
            psql.WaitForExit();
            Assert.Equal(0, psql.ExitCode);
        }

        JObject Parameters(string procedure)
        {
            // The procedure name is inserted into the JSON string as is, so it must not contain
            // quotes or backslashes.
            var response = _program.Send(HttpMethod.Post, "/api/datasources/ferries/storedprocedure/parameters", new StringContent("{\"CommandText\":\"" + procedure + "\",\"Timeout\":20000}", Encoding.UTF8, "application/json"));
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void ParametersOfAFunctionComeWithTheirTypesAndDirections()
        {
            var parameters = Parameters("sailings_from")["Parameters"];
            // The out parameter of the function is reported with direction Output, after the two
            // inputs.
            Assert.Equal(new[] { "from_port Input", "min_seats Input", "departs Output" }, parameters.Select(p => p.Value<string>("Name") + " " + p.Value<string>("Direction")));
            // Only the input types are checked: text maps to String and int to Int32.
            Assert.Equal(new[] { "String", "Int32" }, parameters.Take(2).Select(p => p.Value<string>("Type")));
            // An unknown function still returns a JSON body, with Type "JobError" and the server's
            // error text.
            var missing = Parameters("no_such_function");
            Assert.Equal("JobError", missing.Value<string>("Type"));
            Assert.Contains("function \"no_such_function\" does not exist", missing.Value<string>("Error"));
        }
    }
}
