/*
 * Turns data-source requests into background jobs. Each method builds a task that describes the
 * work, with the URL template from ResourceUrlBuilder, and passes it to StartJob with caching
 * turned off. The result methods take the id that a 202 answer returned and wait on it through
 * WaitForJob. Schema requests use a stored shared data source's provider and connection string,
 * while data-set requests carry the command text they are given.
 */
using System;
using System.Threading.Tasks;
using ActiveReports.Server.Documents;
using ActiveReports.Server.Implementation;
using ActiveReports.Server.RestApi.Servicing;
using CaltaBex.Common;
using Microsoft.Owin;
using IServiceProvider = ActiveReports.Server.Servicing.IServiceProvider;

namespace ActiveReports.Server.RestApi.Handlers
{
    /// <summary>Jobs on a shared data source itself: its schema.</summary>
    internal sealed class DataSourcesJobsApi : BaseJobApi
    {
        public DataSourcesJobsApi(IOwinContext owinContext, IJobFacade jobFacade, IServiceProvider services)
            : base(owinContext, jobFacade)
        {
        }

        /// <summary>
        /// The envelope must not be null: its value supplies provider and connection string, while
        /// the credentials come from the caller.
        /// </summary>
        public Task GetSchemaImpl(IDocumentEnvelope<SharedDataSource> dataSource, string userName, string password, int? timeout)
        {
            return StartJob(new DataSourceSchemaTask
            {
                UrlTemplate = ResourceUrlBuilder.GetUrlTemplate(),
                Provider = dataSource.Value.Provider,
                ConnectionString = dataSource.Value.ConnectionString,
                UserName = userName,
                Password = password,
            }, new JobOptions { Timeout = timeout, UseCache = false });
        }

        public Task GetSchemaResultImpl(Guid requestId, int? timeout)
        {
            return WaitForJob(requestId, timeout);
        }
    }

    /// <summary>Jobs running a command on a shared data source; their results are JSON.</summary>
    internal sealed class DataSetsJobsApi : BaseJobApi
    {
        public DataSetsJobsApi(IOwinContext owinContext, IJobFacade jobFacade)
            : base(owinContext, jobFacade)
        {
        }

        public Task ValidateQueryImpl(string command, string parameters, string userName, string password, int? timeout)
        {
            // Only ExecuteQueryImpl passes a caller's limit; the other actions send 0.
            return Start(DataSetAction.Validate, command, parameters, userName, password, 0, timeout);
        }

        public Task ExecuteQueryImpl(string command, string parameters, string userName, string password, int limit, int? timeout)
        {
            return Start(DataSetAction.Execute, command, parameters, userName, password, limit, timeout);
        }

        public Task GetQuerySchemaImpl(string command, string parameters, string userName, string password, int? timeout)
        {
            return Start(DataSetAction.Schema, command, parameters, userName, password, 0, timeout);
        }

        public Task StoredProcedureParametersImpl(string command, string userName, string password, int? timeout)
        {
            // Stored-procedure parameter requests carry no query parameters, so null is sent for
            // them.
            return Start(DataSetAction.StoredProcedureParameters, command, null, userName, password, 0, timeout);
        }

        public Task GetJobResult(Guid requestId, int? timeout)
        {
            return WaitForJob(requestId, timeout);
        }

        /// <summary>
        /// All four actions share this, differing only in action, command, parameters and limit; a
        /// null timeout makes StartJob reply 202 with the id instead of waiting.
        /// </summary>
        private Task Start(DataSetAction action, string command, string parameters, string userName, string password, int limit, int? timeout)
        {
            return StartJob(new DataSetTask
            {
                UrlTemplate = ResourceUrlBuilder.GetUrlTemplate(),
                Action = action,
                Query = command,
                Parameters = parameters,
                UserName = userName,
                Password = password,
                Limit = limit,
            }, new JobOptions { Timeout = timeout, UseCache = false });
        }
    }
}
