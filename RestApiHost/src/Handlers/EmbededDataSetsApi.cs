/*
 * Exposes routes under api/datasources that look up a shared data source by name and start
 * background jobs against it: reading its schema, validating or executing a query, reading a
 * query's result schema and listing stored procedure parameters. Each POST route first searches
 * the shared data source collection for the name and throws DocumentNotFoundException if nothing
 * matches. It then hands the work to DataSourcesJobsApi or DataSetsJobsApi. Each start route has a
 * companion route that takes a request id and an optional timeout and forwards them to fetch that
 * job's result.
 */
namespace ActiveReports.Server.RestApi.Handlers
{
    using ActiveReports.Server.Documents;
    using ActiveReports.Server.RestApi.Servicing;
    using ActiveReports.Server.Servicing;
    using ActiveReports.Server.Storage;
    using global::Owin.Routing;
    using Microsoft.Owin;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using CaltaBex.Common;
    using CaltaBex.Server;

    [RoutePrefix("api/datasources")]
    internal class EmbededDataSetsApi
    {
        private readonly IOwinContext _owinContext;
        private readonly DataSourcesJobsApi _dataSourcesJobsApi;
        private readonly DataSetsJobsApi _dataSetsJobsApi;
        /// <summary>
        /// Both job helpers get the same OWIN context, and only the data source helper also gets
        /// the service provider.
        /// </summary>
        public EmbededDataSetsApi(IOwinContext owinContext, IJobFacade jobFacade, global::ActiveReports.Server.Servicing.IServiceProvider serviceProvider)
        {
            _owinContext = owinContext;
            _dataSourcesJobsApi = new DataSourcesJobsApi(owinContext, jobFacade, serviceProvider);
            _dataSetsJobsApi = new DataSetsJobsApi(owinContext, jobFacade);
        }

        [HttpPost]
        [Route("{name}/schema")]
        public async Task GetSchema([FromRoute("name")] string dataSourceName, string userName, string password, int? timeout)
        {
            // The search takes the first shared data source whose Name equals the route value
            // under ordinal, case-sensitive string comparison. Unlike the query routes, this route
            // passes the found document itself to the job rather than only its name.
            var dataSource = _owinContext.OpenDocumentSession((session) => ArsDocumentCollections.SharedDataSources(session).Find().FirstOrDefault(x => x.Value.Name == dataSourceName))
                ?? throw new DocumentNotFoundException($"Data source with name {dataSourceName} not found");

            await _dataSourcesJobsApi.GetSchemaImpl(dataSource, userName, password, timeout);
        }

        [Route("schema/{requestId}")]
        public async Task GetSchemaResult(Guid requestId, int? timeout)
        {
            // The request id and timeout go through unchanged; this route does no lookup by name.
            await _dataSourcesJobsApi.GetSchemaResultImpl(requestId, timeout);
        }

        [HttpPost]
        [Route("{name}/query/validate")]
        public async Task ValidateQuery([FromRoute("name")] string dataSourceName, [MapJson] RequestParameters request)
        {
            // This is only an existence check, and the job receives the name inside the query
            // object, not the document.
            CheckDataSource(dataSourceName);

            // With name "Sales", CommandText "select 1" and CommandType 1, command becomes the
            // indented JSON text {"DataSourceName": "Sales", "CommandText": "select 1",
            // "CommandType": 1}.
            string command = CreateQueryObject(dataSourceName, request.CommandText, request.CommandType).ToString();
            // A missing parameter list stays null rather than becoming an empty JSON array;
            // otherwise it is an array of objects with ParameterName and Value.
            string parameters = request.Parameters != null ? JsonConvert.SerializeObject(request.Parameters) : null;

            await _dataSetsJobsApi.ValidateQueryImpl(command, parameters, request.UserName, request.Password, request.Timeout);
        }

        [Route("query/validate/{requestId}")]
        public async Task GetValidateQueryResult(Guid requestId, int? timeout)
        {
            // The validate, execute, query schema and stored procedure result routes all call
            // GetJobResult, so they differ only in path.
            await _dataSetsJobsApi.GetJobResult(requestId, timeout);
        }

        [HttpPost]
        [Route("{name}/query/execute")]
        public async Task ExecuteQuery([FromRoute("name")] string dataSourceName, [MapJson] RequestParameters request)
        {
            CheckDataSource(dataSourceName);

            string command = CreateQueryObject(dataSourceName, request.CommandText, request.CommandType).ToString();
            string parameters = request.Parameters != null ? JsonConvert.SerializeObject(request.Parameters) : null;

            // This is the only route that forwards request.Limit.
            await _dataSetsJobsApi.ExecuteQueryImpl(command, parameters, request.UserName, request.Password, request.Limit, request.Timeout);
        }

        [Route("query/execute/{requestId}")]
        public async Task GetExecuteQueryResult(Guid requestId, int? timeout)
        {
            await _dataSetsJobsApi.GetJobResult(requestId, timeout);
        }

        [HttpPost]
        [Route("{name}/query/schema")]
        public async Task GetQuerySchema([FromRoute("name")] string dataSourceName, [MapJson] RequestParameters request)
        {
            CheckDataSource(dataSourceName);

            string command = CreateQueryObject(dataSourceName, request.CommandText, request.CommandType).ToString();
            string parameters = request.Parameters != null ? JsonConvert.SerializeObject(request.Parameters) : null;

            await _dataSetsJobsApi.GetQuerySchemaImpl(command, parameters, request.UserName, request.Password, request.Timeout);
        }

        [Route("query/schema/{requestId}")]
        public async Task GetQuerySchemaResult(Guid requestId, int? timeout)
        {
            await _dataSetsJobsApi.GetJobResult(requestId, timeout);
        }

        [HttpPost]
        [Route("{name}/storedprocedure/parameters")]
        public async Task StoredProcedureParameters([FromRoute("name")] string dataSourceName, [MapJson] RequestParameters request)
        {
            CheckDataSource(dataSourceName);

            string command = CreateQueryObject(dataSourceName, request.CommandText, request.CommandType).ToString();
            // Stored procedure parameter requests send no query parameters, so request.Parameters
            // is ignored here.
            await _dataSetsJobsApi.StoredProcedureParametersImpl(command, request.UserName, request.Password, request.Timeout);
        }

        [Route("storedprocedure/parameters/{requestId}")]
        public async Task GetStoredParametersResult(Guid requestId, int? timeout)
        {
            await _dataSetsJobsApi.GetJobResult(requestId, timeout);
        }

        /// <summary>
        /// This runs the same lookup as GetSchema but discards the document, and it opens its own
        /// document session for each call.
        /// </summary>
        private void CheckDataSource(string name)
        {
            var dataSource = _owinContext.OpenDocumentSession((session) => ArsDocumentCollections.SharedDataSources(session).Find().FirstOrDefault(x => x.Value.Name == name));

            if (dataSource == null)
            {
                throw new DocumentNotFoundException($"Data source with name {name} not found");
            }
        }
        /// <summary>
        /// Value is typed as object, so JsonConvert writes whatever runtime type the request
        /// binding produced.
        /// </summary>
        [Serializable]
        internal sealed class QueryParameter
        {
            public string ParameterName { get; set; }
            public object Value { get; set; }
        }

        /// <summary>
        /// Setters are private, so values reach this type only through the constructor, whose
        /// parameter names match the property names.
        /// </summary>
        internal sealed class RequestParameters
        {
            public string CommandText { get; private set; }
            public QueryParameter[] Parameters { get; private set; }
            public int CommandType { get; private set; }
            public string UserName { get; private set; }
            public string Password { get; private set; }
            /// <summary>
            /// Limit is a non-nullable int, and only ExecuteQuery reads it.
            /// </summary>
            public int Limit { get; private set; }
            public int? Timeout { get; private set; }

            public RequestParameters(string commandText, QueryParameter[] parameters, int commandType, string userName, string password, int limit, int? timeout)
            {
                CommandText = commandText;
                CommandType = commandType;
                Parameters = parameters;
                UserName = userName;
                Password = password;
                Limit = limit;
                Timeout = timeout;
            }
        }
        /// <summary>
        /// DataSourceName, CommandText and CommandType are the only three keys the query object
        /// holds, and every query-based route builds it through this method.
        /// </summary>
        private static JObject CreateQueryObject(string dataSourceName, string commandText, int commandType)
        {
            var query = new JObject
            {
                { "DataSourceName", dataSourceName },
                { "CommandText", commandText },
                { "CommandType", commandType }
            };

            return query;
        }
    }
}
