/*
 * Gives REST handlers shared JSON settings and, for job handlers, one way to start a job and
 * answer with its outcome. StartJob passes the task to the job facade and then either waits for
 * the result or replies 202 with the job id straight away. WaitForJob and WriteJobResult turn a
 * result into a response: a timeout gives 202 with the id so the client can ask again, a cancelled
 * job gives 410, and a failed job gives 500. Status and content type are set before any body is
 * written, since headers go out once the body starts.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using ActiveReports.Server.Configuration;
using ActiveReports.Server.Journal;
using ActiveReports.Server.RestApi.Resources;
using ActiveReports.Server.RestApi.Servicing;
using ActiveReports.Server.Remoting.Runner;
using CaltaBex.Common;
using CaltaBex.Server;
using Microsoft.Owin;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Owin.Routing;

namespace ActiveReports.Server.RestApi.Handlers
{
    internal abstract class BaseApi
    {
        /// <summary>Enums as their names; null values left out.</summary>
        public static JsonSerializerSettings BaseJsonSettings
        {
            // Builds new settings on each read, so a caller that changes them affects no other
            // caller.
            get
            {
                var settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
                settings.Converters.Add(new StringEnumConverter());
                return settings;
            }
        }
    }

    /// <summary>
    /// A handler that starts jobs and answers with their results, or with the request id (202)
    /// while they run.
    /// </summary>
    internal abstract class BaseJobApi : BaseApi
    {
        protected BaseJobApi(IOwinContext owinContext, IJobFacade jobFacade)
        {
            if (owinContext == null) throw new ArgumentNullException(nameof(owinContext));
            if (jobFacade == null) throw new ArgumentNullException(nameof(jobFacade));
            OwinContext = owinContext;
            JobFacade = jobFacade;
        }

        protected IOwinContext OwinContext { get; private set; }
        protected IJobFacade JobFacade { get; private set; }
        protected IUser CurrentUser { get { return OwinContext.GetCurrentUser(); } }

        /// <summary>Milliseconds a request waits for a job when it names no timeout: the JobTimeout setting, else 30000.</summary>
        protected int DefaultTimeout
        {
            get
            {
                int timeout;
                var configuration = OwinContext.GetService<IConfiguration>();
                // If there is no configuration service, or JobTimeout is missing or not a number,
                // the wait is 30000 ms; "0" is used as given.
                return configuration != null && int.TryParse(configuration.GetValue("JobTimeout"), out timeout) ? timeout : 30000;
            }
        }

        /// <summary>With a timeout, waits for the result as WaitForJob does; without, answers with the request id.</summary>
        protected async Task StartJob(object task, JobOptions options)
        {
            var handle = JobFacade.StartJob(task, options);
            // Timeout is an int?, and null, zero or negative all count as none, so the id comes
            // back at once; Timeout 5000 waits up to five seconds.
            if (options.Timeout > 0)
                await WaitForJob(handle.Id, options.Timeout, options.ReturnLink);
            else
                await WriteRequestId(handle.Id);
        }

        protected async Task WaitForJob(Guid requestId, int? timeout, bool returnLink = false)
        {
            // A null timeout here means DefaultTimeout, so a direct WaitForJob call always waits.
            var result = await JobFacade.WaitForJobResult(requestId, TimeSpan.FromMilliseconds(timeout ?? DefaultTimeout));
            if (result.Timeout)
            {
                await WriteRequestId(requestId);
                return;
            }
            // Status is checked before the cached value, so a cancelled or failed job gets a JSON
            // error before the cache check is reached.
            var job = (TaskResult)result.Result.TaskResult;
            if (job.Status == JournalEntryStatus.Cancelled)
            {
                SetStatusCode(HttpStatusCode.Gone);
                await OwinContext.WriteJson(new { Error = SR.RequestWasCancelled, Type = "Cancelled" });
                return;
            }
            if (job.Status == JournalEntryStatus.Error)
            {
                SetStatusCode(HttpStatusCode.InternalServerError);
                await OwinContext.WriteJson(new { Error = job.Error, Type = "JobError" });
                return;
            }
            if (result.Result.CacheValue == null)
                throw new InvalidOperationException(SR.ResultCacheEmpty);
            // With returnLink the client gets the cached result's address instead of its content.
            if (returnLink)
            {
                await OwinContext.WriteJson(new { Link = result.Result.PrimaryUrl });
                return;
            }
            SetContentType(result.Result.CacheValue);
            await result.Result.CacheValue.Value.CopyToAsync(OwinContext.Response.Body);
        }

        /// <summary>A timed-out result answers with the request id; otherwise the selected value, a stream as it is.</summary>
        protected async Task WriteJobResult<T>(RequestResult<T> result, Func<T, object> selector)
        {
            if (result.Timeout)
            {
                await WriteRequestId(result.RequestId);
                return;
            }
            var value = selector(result.Result);
            // A stream is copied as it is, with no content type set here; any other value, null
            // included, goes through WriteJson.
            var stream = value as Stream;
            if (stream != null)
                await stream.CopyToAsync(OwinContext.Response.Body);
            else
                await OwinContext.WriteJson(value);
        }

        protected void SetStatusCode(HttpStatusCode code)
        {
            OwinContext.Response.StatusCode = (int)code;
        }

        protected void SetContentType(CacheValue value)
        {
            OwinContext.Response.ContentType = value.ContentType ?? "application/octet-stream";
        }

        private Task WriteRequestId(Guid requestId)
        {
            // The id is written in "D" form, 32 hex digits with hyphens, which the client sends
            // back to ask for the result.
            SetStatusCode(HttpStatusCode.Accepted);
            return OwinContext.WriteJson(new { Id = requestId.ToString("D") });
        }
    }

    internal static class SettingsApi
    {
        internal sealed class SiteSettings
        {
            public SiteSettings(IConfiguration configuration)
            {
                int limit;
                // An unparseable value falls back just as a missing one does; configuration is
                // used without a null check.
                PreviewPagesLimit = int.TryParse(configuration.GetValue("PreviewPagesLimit"), out limit) ? limit : 10;
            }

            /// <summary>How many pages a preview renders; 10 unless configured.</summary>
            public int PreviewPagesLimit { get; private set; }
        }
    }
}
