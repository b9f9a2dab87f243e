/*
 * Turns route templates into OWIN middleware. Each Route call creates a RouteBuilder and adds its
 * Invoke to the pipeline at once, and the verb methods then fill that builder's method-to-handler
 * table. On a request, the builder checks the method first and then the path. On a match it stores
 * the parsed values in the context for GetRouteValue and runs the handler instead of the rest of
 * the pipeline. Routes registered earlier are tried first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Web.Routing;
using Microsoft.Owin;

namespace Owin.Routing
{
    /// <summary>
    /// Routes by template ("{collection}/{id}/content"), matched with System.Web.Routing against the
    /// request path. A request whose path or method no route takes goes on down the pipeline.
    /// </summary>
    public static class RouteExtensions
    {
        private static readonly string RouteValuesKey = typeof(RouteValueDictionary).FullName;

        public static RouteBuilder Route(this IAppBuilder app, string template)
        {
            var builder = new RouteBuilder(template);
            // The builder joins the pipeline before it has any handlers; handlers added later
            // still apply, because Invoke reads the table on every request.
            app.Use(builder.Invoke);
            return builder;
        }

        public static IAppBuilder Get(this IAppBuilder app, string template, Func<IOwinContext, Task> handler)
        {
            // Each call makes a separate route and pipeline stage, so if a template is registered
            // twice, the earlier one answers.
            app.Route(template).Get(handler);
            return app;
        }

        /// <summary>
        /// The value of a template parameter of the route that took the request; null when absent.
        /// </summary>
        public static string GetRouteValue(this IOwinContext ctx, string name)
        {
            var values = ctx.Get<RouteValueDictionary>(RouteValuesKey);
            object value;
            if (values == null || !values.TryGetValue(name, out value) || value == null)
                return null;
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static void SetRouteValues(this IOwinContext ctx, RouteValueDictionary values)
        {
            ctx.Set(RouteValuesKey, values);
        }
    }

    public sealed class RouteBuilder
    {
        private readonly System.Web.Routing.Route _route;
        /// <summary>
        /// Methods match case-insensitively, so "get" finds a Get handler; a second handler for the
        /// same method replaces the first.
        /// </summary>
        private readonly IDictionary<string, Func<IOwinContext, Task>> _handlers = new Dictionary<string, Func<IOwinContext, Task>>(StringComparer.OrdinalIgnoreCase);

        internal RouteBuilder(string template)
        {
            // System.Web.Routing takes templates without a leading "/".
            _route = new System.Web.Routing.Route(template.TrimStart('/'), new StopRoutingHandler());
        }

        public RouteBuilder Get(Func<IOwinContext, Task> handler) { return On("GET", handler); }
        public RouteBuilder Post(Func<IOwinContext, Task> handler) { return On("POST", handler); }
        public RouteBuilder Put(Func<IOwinContext, Task> handler) { return On("PUT", handler); }
        public RouteBuilder Patch(Func<IOwinContext, Task> handler) { return On("PATCH", handler); }
        public RouteBuilder Delete(Func<IOwinContext, Task> handler) { return On("DELETE", handler); }

        internal RouteBuilder On(string method, Func<IOwinContext, Task> handler)
        {
            _handlers[method] = handler;
            return this;
        }

        internal async Task Invoke(IOwinContext ctx, Func<Task> next)
        {
            Func<IOwinContext, Task> handler;
            // A request whose path fits but whose method has no handler goes on to next, like one
            // whose path doesn't fit.
            if (_handlers.TryGetValue(ctx.Request.Method, out handler))
            {
                // GetRouteData gives null when the path doesn't fit; for example, template
                // "{collection}/{id}" against "~/reports/7" gives collection=reports and id=7.
                var data = _route.GetRouteData(new HttpContextImpl(ctx));
                if (data != null)
                {
                    ctx.SetRouteValues(data.Values);
                    await handler(ctx);
                    return;
                }
            }
            await next();
        }
    }
}
