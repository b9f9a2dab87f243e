// Stand-in for the ASP.NET SignalR server, which can't be had here: hubs are made through the
// dependency resolver and their methods invoked by a POST of {"H": hub, "M": method, "A": [args],
// "I": id} to {path}/send, answered with {"I": id, "R": result} or {"I": id, "E": error}. No
// persistent connections and no calls from the server to clients.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using Microsoft.Owin;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNet.SignalR
{
    /// <summary>
    /// Empty in this stub, whereas SignalR's Hub gives hub methods Context, Clients and Groups and
    /// is IDisposable.
    /// </summary>
    public abstract class Hub
    {
    }

    public sealed class HubConfiguration
    {
        public bool EnableDetailedErrors { get; set; }
        public bool EnableJavaScriptProxies { get; set; }
    }

    public sealed class DefaultDependencyResolver
    {
        readonly ConcurrentDictionary<Type, Func<object>> _factories = new ConcurrentDictionary<Type, Func<object>>();

        public void Register(Type serviceType, Func<object> activator)
        {
            _factories[serviceType] = activator;
        }

        public object GetService(Type serviceType)
        {
            Func<object> factory;
            return _factories.TryGetValue(serviceType, out factory) ? factory() : null;
        }

        internal Type FindHub(string name)
        {
            // Only hub types registered with Register are found here, by class name ignoring case;
            // SignalR itself discovers Hub classes by scanning loaded assemblies and takes a
            // [HubName] attribute over the class name.
            return _factories.Keys.FirstOrDefault(t => typeof(Hub).IsAssignableFrom(t) && string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public static class GlobalHost
    {
        static readonly DefaultDependencyResolver Resolver = new DefaultDependencyResolver();

        public static DefaultDependencyResolver DependencyResolver { get { return Resolver; } }
    }
}

namespace Owin
{
    public static class SignalRExtensions
    {
        public static IAppBuilder MapSignalR(this IAppBuilder app, string path, HubConfiguration configuration)
        {
            return app.Map(new PathString(path), hubs => hubs.Use(async (ctx, next) =>
            {
                if (ctx.Request.Method != "POST" || ctx.Request.Path.Value != "/send")
                {
                    await next();
                    return;
                }
                JObject call;
                using (var reader = new StreamReader(ctx.Request.Body))
                    call = JObject.Parse(reader.ReadToEnd());
                var answer = new JObject { ["I"] = call["I"] };
                try
                {
                    answer["R"] = JToken.FromObject(await Invoke(call) ?? JValue.CreateNull());
                }
                catch (Exception e)
                {
                    var error = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                    answer["E"] = configuration.EnableDetailedErrors ? error.Message : "There was an error invoking Hub method.";
                }
                ctx.Response.ContentType = "application/json";
                await ctx.Response.WriteAsync(answer.ToString(Formatting.None));
            }));
        }

        static async Task<object> Invoke(JObject call)
        {
            var hubType = GlobalHost.DependencyResolver.FindHub((string)call["H"]);
            if (hubType == null)
                throw new InvalidOperationException("Unknown hub " + call["H"]);
            var hub = GlobalHost.DependencyResolver.GetService(hubType);
            var args = (call["A"] as JArray ?? new JArray()).ToArray();
            var method = hubType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => string.Equals(m.Name, (string)call["M"], StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == args.Length);
            if (method == null)
                throw new InvalidOperationException("Unknown hub method " + call["M"]);
            var result = method.Invoke(hub, method.GetParameters().Select((p, i) => args[i].ToObject(p.ParameterType)).ToArray());
            var task = result as Task;
            if (task == null)
                return result;
            await task;
            var property = task.GetType().GetProperty("Result");
            return property == null || method.ReturnType == typeof(Task) ? null : property.GetValue(task);
        }
    }
}
