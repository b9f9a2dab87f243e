/*
 * Helpers for reading job results from the controller's cache, the address pattern for served
 * results, a job status holder, and the user-facing messages for failed result lookups. The cache
 * helpers return null instead of calling the controller when there is no address.
 */
using System.IO;
using ActiveReports.Server.Journal;
using ActiveReports.Server.Remoting.Controller;
using ActiveReports.Server.Remoting.Runner;

namespace ActiveReports.Server.RestApi
{
    internal static class RestApiTools
    {
        public static CacheValue GetCacheItem(IControllerService controller, string url)
        {
            // A null or empty address returns null at once, so the controller is only asked when
            // there is an address.
            return string.IsNullOrEmpty(url) ? null : controller.GetCacheItem(url);
        }

        public static Stream GetItemFromCache(IControllerService controller, string url)
        {
            var item = GetCacheItem(controller, url);
            // A missing item gives a null stream rather than an exception.
            return item == null ? null : item.Value;
        }
    }

    internal static class ResourceUrlBuilder
    {
        /// <summary>Where a job's results are served: {0} is the result's key.</summary>
        public static string GetUrlTemplate()
        {
            // For the key "abc" the address is "/api/resources/abc".
            return "/api/resources/{0}";
        }
    }

    /// <summary>A job's status, and its result as text once it is done.</summary>
    internal sealed class JobResultInfo
    {
        public JournalEntryStatus Status { get; set; }
        public string Error { get; set; }
        public string Data { get; set; }
    }
}

namespace ActiveReports.Server.RestApi.Resources
{
    internal static class SR
    {
        public const string ResultCacheUrlEmpty = "The job finished without an address for its result.";
        public const string ResultCacheEmpty = "The job's result is no longer in the cache.";
        public const string RequestWasCancelled = "The request was cancelled.";
        public const string RequestJobWasNotAccomplished = "The request's job did not finish.";
    }
}
