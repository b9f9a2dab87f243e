/*
 * Builds a new document session on each call, using the endpoint from the "storage" connection
 * string when that entry exists and is non-empty, and otherwise the built-in default endpoint,
 * together with the fixed token and the REST error handler.
 */
using System;
using System.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CaltaBex.Client;
using CaltaBex.Common;

namespace ActiveReports.Server.StorageSecurity
{
    internal static class StoreFactory
    {
        private const string ConnectionName = @"storage";

        private const string DefaultEndpoint = @"http://localhost:42011/docs";

        private const string Token = @"$local_admin";

        public static IDocumentSession CreateStore()
        {
            var endpoint = DefaultEndpoint;

            var connectionSettings = ConfigurationManager.ConnectionStrings[ConnectionName];

            // A missing entry and an empty connection string both fall back to DefaultEndpoint.
            if (connectionSettings != null)
            {
                if (!string.IsNullOrEmpty(connectionSettings.ConnectionString))
                {
                    endpoint = connectionSettings.ConnectionString;
                }
            }

            return new DocumentSession(RestErrorHandler.ErrorCodeHandle, endpoint, Token);
        }
    }
}
