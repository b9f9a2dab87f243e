/*
 * Builds routes from attributes: UseApi reads a handler class's prefix, response settings and
 * [Route] methods, and registers each template and verb with the router. For every request, Invoke
 * builds a new handler through its one public constructor. It then binds each method argument from
 * the body, route, query or form, calls the method, and awaits it when it returns a Task.
 * Exceptions thrown inside the handler reach the pipeline as themselves rather than wrapped.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Microsoft.Owin;
using Newtonsoft.Json;

namespace Owin.Routing
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RoutePrefixAttribute : Attribute
    {
        public RoutePrefixAttribute(string prefix) { Prefix = prefix; }
        public string Prefix { get; private set; }
    }

    /// <summary>The template of a handler method, below the class's prefix; a leading "/" is allowed.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RouteAttribute : Attribute
    {
        public RouteAttribute(string template) { Template = template; }
        public string Template { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class HttpPostAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class HttpDeleteAttribute : Attribute { }

    /// <summary>The whole JSON body is deserialized into the parameter; an empty body gives null.</summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class MapJsonAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class FromRouteAttribute : Attribute
    {
        public FromRouteAttribute(string name) { Name = name; }
        public string Name { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class FromUriAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class FromBodyAttribute : Attribute { }

    /// <summary>Marks a static property with the JsonSerializerSettings of the class's responses.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ResponseSerializerSettingsAttribute : Attribute { }

    public static class ApiExtensions
    {
        /// <summary>
        /// Routes every [Route] method of T; methods are GET unless marked HttpPost or HttpDelete.
        /// A literal segment wins over a parameter in the same place. Each request gets a new T
        /// made through its public constructor, whose parameters are the IOwinContext and services
        /// from the System.IServiceProvider kept in the context under its type's full name.
        /// </summary>
        public static IAppBuilder UseApi<T>(this IAppBuilder app)
        {
            var type = typeof(T);
            // Only the first RoutePrefixAttribute counts; with none, the prefix is null and drops
            // out of the template.
            var prefix = type.GetCustomAttributes(typeof(RoutePrefixAttribute), true).Cast<RoutePrefixAttribute>().Select(a => a.Prefix).FirstOrDefault();
            // The settings are read once here and shared by every request to this class.
            var settings = type.GetProperties(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(p => p.IsDefined(typeof(ResponseSerializerSettingsAttribute), true))
                .Select(p => (JsonSerializerSettings)p.GetValue(null)).FirstOrDefault();
            // Templates join the prefix and route with their outer slashes trimmed and empty parts
            // skipped, so "/docs/" with "{id}" gives "docs/{id}"; HttpPost wins over HttpDelete.
            // Routes are sorted by a key that marks each segment 0 if literal or 1 if a parameter,
            // compared ordinally: "docs/count" gives "00" and "docs/{id}" gives "01", so the
            // literal route is registered first.
            var routes = type.GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .Select(m => new { m, route = (RouteAttribute)m.GetCustomAttributes(typeof(RouteAttribute), true).FirstOrDefault() })
                .Where(a => a.route != null)
                .Select(a => new
                {
                    method = a.m,
                    template = string.Join("/", new[] { prefix, a.route.Template }.Where(s => !string.IsNullOrEmpty(s)).Select(s => s.Trim('/'))),
                    verb = a.m.IsDefined(typeof(HttpPostAttribute), true) ? "POST" : a.m.IsDefined(typeof(HttpDeleteAttribute), true) ? "DELETE" : "GET",
                })
                .OrderBy(r => string.Concat(r.template.Split('/').Select(s => s.StartsWith("{") ? '1' : '0')), StringComparer.Ordinal);
            foreach (var route in routes)
            {
                // Copied to a local so each handler lambda keeps its own method.
                var method = route.method;
                app.Route(route.template).On(route.verb, ctx => Invoke(ctx, type, method, settings));
            }
            return app;
        }

        private static async Task Invoke(IOwinContext ctx, Type type, MethodInfo method, JsonSerializerSettings settings)
        {
            if (settings != null)
                ctx.Set(JsonExtensions.SerializerSettingsKey, settings);
            object result = null;
            try
            {
                // Single throws unless the class has exactly one public constructor; its arguments
                // come from Service.
                var instance = Construct(type.GetConstructors().Single(), p => Service(ctx, p.ParameterType));
                result = method.Invoke(instance, method.GetParameters().Select(p => Bind(ctx, p)).ToArray());
            }
            catch (TargetInvocationException e)
            {
                // The reflection wrapper is removed and the inner exception is rethrown with its
                // stack trace, so the caller sees the handler's own exception type.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            // A Task result is awaited so its failure surfaces here; any other return value is
            // discarded.
            var task = result as Task;
            if (task != null)
                await task;
        }

        private static object Construct(ConstructorInfo ctor, Func<ParameterInfo, object> argument)
        {
            return ctor.Invoke(ctor.GetParameters().Select(argument).ToArray());
        }

        private static object Service(IOwinContext ctx, Type type)
        {
            if (type == typeof(IOwinContext))
                return ctx;
            // The provider is found in the environment under the key "System.IServiceProvider"; a
            // missing provider or service ends in InvalidOperationException.
            var services = ctx.Get<IServiceProvider>(typeof(IServiceProvider).FullName);
            var service = services == null ? null : services.GetService(type);
            if (service == null)
                throw new InvalidOperationException("No service of type " + type.FullName + " for the handler.");
            return service;
        }

        /// <summary>
        /// A Stream is the raw body; [MapJson] and [FromBody] read the JSON body; [FromRoute] and
        /// [FromUri] read the route and the query; other simple values come from the route, else
        /// as BindingsAttribute says; any other type is built through its constructor.
        /// </summary>
        private static object Bind(IOwinContext ctx, ParameterInfo parameter)
        {
            var type = parameter.ParameterType;
            // A Stream parameter gets the request body itself, unread.
            if (type == typeof(Stream))
                return ctx.Request.Body;
            if (parameter.IsDefined(typeof(MapJsonAttribute), true) || parameter.IsDefined(typeof(FromBodyAttribute), true))
            {
                var text = ctx.ReadBody();
                // An empty or whitespace body gives the type's default, such as null for a class
                // or 0 for int.
                return string.IsNullOrWhiteSpace(text) ? Default(type) : JsonConvert.DeserializeObject(text, type);
            }
            var fromRoute = (FromRouteAttribute)parameter.GetCustomAttributes(typeof(FromRouteAttribute), true).FirstOrDefault();
            // The attribute's name wins; a null name falls back to the parameter's own name.
            if (fromRoute != null)
                return ConvertTo(ctx.GetRouteValue(fromRoute.Name ?? parameter.Name), type);
            if (parameter.IsDefined(typeof(FromUriAttribute), true))
                return ConvertTo(ctx.Request.Query.Get(parameter.Name), type);
            // A complex parameter is built from its single public constructor, and each of that
            // constructor's parameters is bound by these same rules.
            if (!IsSimple(type))
                return Construct(type.GetConstructors().Single(), p => Bind(ctx, p));

            var value = ctx.GetRouteValue(parameter.Name);
            // A name missing from the route falls back to the BindingsAttribute on the parameter,
            // or a new default one, which picks the source by HTTP method and name.
            if (value == null)
            {
                var bindings = (BindingsAttribute)parameter.GetCustomAttributes(typeof(BindingsAttribute), true).FirstOrDefault() ?? new BindingsAttribute();
                var binding = bindings.GetBinding(ctx.Request.Method, parameter.Name);
                switch (binding.Source)
                {
                    case RequestElement.Route: value = ctx.GetRouteValue(binding.Name); break;
                    case RequestElement.Query: value = ctx.Request.Query.Get(binding.Name); break;
                    // Reading the form blocks on the async call.
                    case RequestElement.Form: value = ctx.Request.ReadFormAsync().Result.Get(binding.Name); break;
                    case RequestElement.Body: value = ctx.ReadBody(); break;
                }
            }
            return ConvertTo(value, type);
        }

        private static bool IsSimple(Type type)
        {
            // Nullable wrappers are removed first, so int? counts as simple.
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(Guid) || type == typeof(decimal) || type == typeof(DateTime);
        }

        private static object Default(Type type)
        {
            // For Nullable<T>, Activator.CreateInstance gives null, so an empty int? stays null
            // while an empty int becomes 0.
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }

        private static object ConvertTo(string value, Type type)
        {
            // A string parameter gets the value as it came, null or empty; other types get their
            // default.
            if (string.IsNullOrEmpty(value))
                return type == typeof(string) ? value : Default(type);
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (target == typeof(Guid))
                return Guid.Parse(value);
            // Enum names match without regard to case, and a numeric string such as "2" is
            // accepted too.
            if (target.IsEnum)
                return Enum.Parse(target, value, true);
            // The invariant culture makes "1.5" parse as 1.5 on any server; non-numeric text for a
            // number type throws FormatException.
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }
    }
}
