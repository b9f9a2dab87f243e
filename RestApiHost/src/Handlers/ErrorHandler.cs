/*
 * Maps the server's own exceptions to 400 JSON answers and returns whether it wrote one, so on
 * false the caller falls back to other handling.
 */
using System;
using ActiveReports.Server.Errors;
using Microsoft.Owin;
using Owin.Routing;

namespace ActiveReports.Server.RestApi.Handlers
{
    /// <summary>
    /// Answers the server's own exceptions; the others are left to the document store's mapping.
    /// </summary>
    internal static class ErrorHandler
    {
        public static bool Handle(IOwinContext ctx, Exception error)
        {
            var coded = error as ArsException;
            if (coded != null)
            {
                ctx.Response.StatusCode = 400;
                ctx.WriteJson(new { Error = coded.Message, ErrorCode = coded.Code }).Wait();
                return true;
            }
            // These two report the exception's type name instead of a code, for example Type
            // "RestArgumentException".
            if (error is InvalidRequestException || error is RestArgumentException)
            {
                ctx.Response.StatusCode = 400;
                ctx.WriteJson(new { Error = error.Message, Type = error.GetType().Name }).Wait();
                return true;
            }
            return false;
        }
    }
}
