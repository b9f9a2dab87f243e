// Stand-in for the job system's data agents: they open a shared data source with the ADO.NET
// provider its document names (SQLITE is Mono's Mono.Data.Sqlite; other names are provider
// invariant names) and really run the command. Results are JSON.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using ActiveReports.Server.Implementation;
using Newtonsoft.Json.Linq;

namespace Jobs
{
    internal static class DataTasks
    {
        public static DbConnection Open(string provider, string connectionString, string userName, string password)
        {
            var factory = DbProviderFactories.GetFactory(string.Equals(provider, "SQLITE", StringComparison.OrdinalIgnoreCase) ? "Mono.Data.Sqlite" : provider);
            var builder = factory.CreateConnectionStringBuilder();
            builder.ConnectionString = connectionString;
            if (!string.IsNullOrEmpty(userName))
                builder["User ID"] = userName;
            if (!string.IsNullOrEmpty(password))
                builder["Password"] = password;
            var connection = factory.CreateConnection();
            connection.ConnectionString = builder.ConnectionString;
            connection.Open();
            return connection;
        }

        /// <summary>{"Tables": [{"Name", "Columns": [{"Name", "Type"}]}]}</summary>
        public static JObject Schema(DbConnection connection)
        {
            var tables = connection.GetSchema("Tables").Rows.Cast<DataRow>()
                .Where(r => !r.Table.Columns.Contains("TABLE_TYPE") || !Convert.ToString(r["TABLE_TYPE"]).StartsWith("SYSTEM", StringComparison.OrdinalIgnoreCase))
                .Select(r => Convert.ToString(r["TABLE_NAME"])).OrderBy(n => n).ToList();
            return new JObject
            {
                ["Tables"] = new JArray(tables.Select(table =>
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT * FROM \"" + table.Replace("\"", "\"\"") + "\"";
                        using (var reader = command.ExecuteReader(CommandBehavior.SchemaOnly))
                            return new JObject { ["Name"] = table, ["Columns"] = Fields(reader) };
                    }
                })),
            };
        }

        public static JObject Run(DbConnection connection, DataSetAction action, JObject query, JArray parameters, int limit)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = query.Value<string>("CommandText");
                var commandType = query.Value<int?>("CommandType") ?? 0;
                command.CommandType = commandType == 0 ? CommandType.Text : (CommandType)commandType;
                foreach (var parameter in (parameters ?? new JArray()).OfType<JObject>())
                {
                    var p = command.CreateParameter();
                    p.ParameterName = parameter.Value<string>("ParameterName");
                    p.Value = (parameter["Value"] as JValue)?.Value ?? DBNull.Value;
                    command.Parameters.Add(p);
                }
                switch (action)
                {
                    case DataSetAction.Validate:
                        try
                        {
                            command.ExecuteReader(CommandBehavior.SchemaOnly).Dispose();
                            return new JObject { ["IsValid"] = true };
                        }
                        catch (DbException e)
                        {
                            return new JObject { ["IsValid"] = false, ["Error"] = e.Message };
                        }
                    case DataSetAction.Schema:
                        using (var reader = command.ExecuteReader(CommandBehavior.SchemaOnly))
                            return new JObject { ["Fields"] = Fields(reader) };
                    case DataSetAction.StoredProcedureParameters:
                        return new JObject { ["Parameters"] = DeriveParameters(command) };
                    default:
                        using (var reader = command.ExecuteReader())
                        {
                            var rows = new JArray();
                            while ((limit <= 0 || rows.Count < limit) && reader.Read())
                                rows.Add(new JArray(Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? null : reader.GetValue(i))));
                            return new JObject { ["Columns"] = new JArray(Enumerable.Range(0, reader.FieldCount).Select(reader.GetName)), ["Rows"] = rows };
                        }
                }
            }
        }

        private static JArray Fields(DbDataReader reader)
        {
            return new JArray(Enumerable.Range(0, reader.FieldCount).Select(i => new JObject { ["Name"] = reader.GetName(i), ["Type"] = reader.GetFieldType(i).Name }));
        }

        /// <summary>Through the provider's command builder, where it has a DeriveParameters.</summary>
        private static JArray DeriveParameters(DbCommand command)
        {
            var factory = DbProviderFactories.GetFactory(command.Connection);
            var builder = factory.CreateCommandBuilder();
            var derive = builder == null ? null : builder.GetType().GetMethod("DeriveParameters", BindingFlags.Public | BindingFlags.Static);
            if (derive == null)
                throw new NotSupportedException("The data source's provider has no stored procedures");
            command.CommandType = CommandType.StoredProcedure;
            try
            {
                derive.Invoke(null, new object[] { command });
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
            return new JArray(command.Parameters.Cast<DbParameter>().Select(p => new JObject { ["Name"] = p.ParameterName, ["Type"] = p.DbType.ToString(), ["Direction"] = p.Direction.ToString() }));
        }
    }
}
