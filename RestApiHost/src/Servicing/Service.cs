/*
 * Result wrappers for server requests: the static factories build a RequestResult<T> that holds a
 * value, marks a re-executed request, or marks a timeout, each with its request id. JobResult
 * groups a job's URL, task result, cache value and document id.
 */
using System;
using ActiveReports.Server.Configuration;
using ActiveReports.Server.Remoting;
using ActiveReports.Server.Remoting.Runner;
using ActiveReports.Server.RestApi;
using ActiveReports.Server.Servicing;

namespace ActiveReports.Server.RestApi.Servicing
{
    static internal class RequestResult
    {
        public static RequestResult<T> Create<T>(T result)
        {
            // Guid.Empty marks a result that has no request id.
            return new RequestResult<T>(result, Guid.Empty, false, false);
        }

        public static RequestResult<T> Create<T>(Guid requestId, T res)
        {
            return new RequestResult<T>(res, requestId, false, false);
        }

        public static RequestResult<T> CreateReexecuted<T>(Guid request)
        {
            // Result is default(T) here, so only the flags tell a re-executed or timed-out result
            // apart from a real value.
            return new RequestResult<T>(default(T), request, false, true);
        }

        public static RequestResult<T> CreateTimeout<T>(Guid requestId)
        {
            return new RequestResult<T>(default(T), requestId, true, false);
        }
    }

    sealed internal class RequestResult<T>
    {
        public Guid RequestId { get; private set; }

        public T Result { get; private set; }

        public bool Reexecuted { get; private set; }

        public bool Timeout { get; private set; }


        /// <summary>
        /// The timeout flag comes before the reexecuted flag here, unlike the order of the
        /// properties.
        /// </summary>
        internal RequestResult(T result, Guid requestId, bool timeout, bool reexecuted)
        {
            RequestId = requestId;
            Result = result;
            Timeout = timeout;
            Reexecuted = reexecuted;
        }
    }

    sealed internal class JobResult
    {
        public string PrimaryUrl { get; set; }
        public ITaskResult TaskResult { get; set; }
        public CacheValue CacheValue { get;  set; }

        public string DocumentId { get; set; }
    }
}
