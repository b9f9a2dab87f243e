/*
 * Wires the REST API into the OWIN pipeline. A first middleware puts the service container into
 * every request's context, and the three handler classes are registered after it, so GetService
 * can find services by type while they run. The file also has helpers for JSON with default
 * settings and for acting on possibly-null references.
 */
using System;
using ActiveReports.Server.RestApi.Handlers;
using ActiveReports.Server.Servicing;
using Microsoft.Owin;
using Newtonsoft.Json;
using Owin;
using Owin.Routing;

namespace ActiveReports.Server.RestApi
{
    internal static class AppExtensions
    {
        private static readonly string ServicesKey = typeof(System.IServiceProvider).FullName;

        /// <summary>
        /// Puts the services in reach of every request, where handler classes get theirs, and
        /// registers the handler classes.
        /// </summary>
        public static IAppBuilder RegisterAppExtensions(this IAppBuilder app, ServiceContainer services)
        {
            // This stage has to come before the UseApi calls, because stages run in registration
            // order and the handlers read their services from the context.
            return app.Use((ctx, next) =>
            {
                ctx.Set<System.IServiceProvider>(ServicesKey, services);
                return next();
            })
                .UseApi<ReportRenderingApi>()
                .UseApi<DesignTimeReportItemsApi>()
                .UseApi<EmbededDataSetsApi>();
        }

        public static T GetService<T>(this IOwinContext ctx) where T : class
        {
            var services = ctx.Get<System.IServiceProvider>(ServicesKey);
            // Gives null when no container was stored, for example in a stage placed before this
            // one.
            return services == null ? null : (T)services.GetService(typeof(T));
        }
    }

    public static class SerializationExtension
    {
        public static string ConvertToJson(object value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }
}

namespace ActiveReports.Server.RestApi
{
    public static class ObjectExtensions
    {
        public static TR IfNotNull<T, TR>(this T value, System.Func<T, TR> selector) where T : class
        {
            return value == null ? default(TR) : selector(value);
        }

        public static TR IfNotNull<T, TR>(this T value, System.Func<T, TR> selector, TR defaultValue) where T : class
        {
            return value == null ? defaultValue : selector(value);
        }

        public static void IfNotNull<T>(this T value, System.Action<T> action) where T : class
        {
            if (value != null)
                action(value);
        }
    }
}
