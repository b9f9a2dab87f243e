// Stand-in for Katana's OWIN abstractions (namespaces Owin and Microsoft.Owin): the application
// builder, the request context and its collections, as this project calls them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Owin;

namespace Owin
{
    /// <summary>Middleware run in the order it is added; each gets the context and the rest of the pipeline.</summary>
    public interface IAppBuilder
    {
        IAppBuilder Use(Func<IOwinContext, Func<Task>, Task> handler);

        /// <summary>Requests whose path starts with the segments of pathMatch go to the branch, with that part moved to PathBase.</summary>
        IAppBuilder Map(PathString pathMatch, Action<IAppBuilder> configuration);

        Func<IOwinContext, Task> Build();
    }

    public sealed class AppBuilder : IAppBuilder
    {
        readonly List<Func<IOwinContext, Func<Task>, Task>> _middleware = new List<Func<IOwinContext, Func<Task>, Task>>();

        public IAppBuilder Use(Func<IOwinContext, Func<Task>, Task> handler)
        {
            _middleware.Add(handler);
            return this;
        }

        public IAppBuilder Map(PathString pathMatch, Action<IAppBuilder> configuration)
        {
            // Katana's Map throws ArgumentException when pathMatch ends with '/', while this stub
            // takes any prefix unchecked.
            var branch = new AppBuilder();
            configuration(branch);
            var run = branch.Build();
            return Use(async (ctx, next) =>
            {
                PathString remaining;
                if (!ctx.Request.Path.StartsWithSegments(pathMatch, out remaining))
                {
                    await next();
                    return;
                }
                var path = ctx.Request.Path;
                var pathBase = ctx.Request.PathBase;
                ctx.Request.PathBase = new PathString(pathBase.Value + pathMatch.Value);
                ctx.Request.Path = remaining;
                try
                {
                    await run(ctx);
                }
                finally
                {
                    ctx.Request.Path = path;
                    ctx.Request.PathBase = pathBase;
                }
            });
        }

        /// <summary>A request that passes every middleware with nothing written ends with 404.</summary>
        public Func<IOwinContext, Task> Build()
        {
            var middleware = _middleware.ToArray();
            Func<IOwinContext, int, Task> run = null;
            run = (ctx, index) => index < middleware.Length
                ? middleware[index](ctx, () => run(ctx, index + 1))
                : NotFound(ctx);
            return ctx => run(ctx, 0);
        }

        static Task NotFound(IOwinContext ctx)
        {
            if (!ctx.Response.Body.CanSeek || ctx.Response.Body.Length == 0)
                ctx.Response.StatusCode = 404;
            return Task.FromResult(0);
        }
    }
}

namespace Microsoft.Owin
{
    public struct PathString : IEquatable<PathString>
    {
        readonly string _value;

        public PathString(string value)
        {
            if (!string.IsNullOrEmpty(value) && value[0] != '/')
                throw new ArgumentException("The path in PathString must start with '/'.", "value");
            _value = value;
        }

        public string Value { get { return _value; } }

        public bool HasValue { get { return !string.IsNullOrEmpty(_value); } }

        public bool StartsWithSegments(PathString other, out PathString remaining)
        {
            var value = _value ?? string.Empty;
            var prefix = other._value ?? string.Empty;
            if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && (value.Length == prefix.Length || value[prefix.Length] == '/'))
            {
                remaining = new PathString(value.Substring(prefix.Length));
                return true;
            }
            remaining = new PathString();
            return false;
        }

        public bool Equals(PathString other) { return string.Equals(_value ?? "", other._value ?? "", StringComparison.OrdinalIgnoreCase); }
        public override bool Equals(object obj) { return obj is PathString && Equals((PathString)obj); }
        public override int GetHashCode() { return (_value ?? "").ToLowerInvariant().GetHashCode(); }
        public override string ToString() { return _value ?? string.Empty; }
    }

    public interface IReadableStringCollection : IEnumerable<KeyValuePair<string, string[]>>
    {
        /// <summary>The values of the key joined with commas; null when there is none.</summary>
        string this[string key] { get; }
        string Get(string key);
        IList<string> GetValues(string key);
    }

    public interface IFormCollection : IReadableStringCollection
    {
    }

    public class ReadableStringCollection : IFormCollection
    {
        protected readonly IDictionary<string, string[]> Store;

        public ReadableStringCollection(IDictionary<string, string[]> store)
        {
            Store = store;
        }

        public string this[string key] { get { return Get(key); } }

        public string Get(string key)
        {
            var values = GetValues(key);
            return values == null ? null : string.Join(",", values);
        }

        public IList<string> GetValues(string key)
        {
            string[] values;
            return key != null && Store.TryGetValue(key, out values) ? values : null;
        }

        public IEnumerator<KeyValuePair<string, string[]>> GetEnumerator() { return Store.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        /// <summary>Reads "a=1&amp;b=2" as a query string or a url-encoded form is written.</summary>
        public static ReadableStringCollection Parse(string text)
        {
            var store = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in (text ?? string.Empty).TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var at = pair.IndexOf('=');
                var key = Uri.UnescapeDataString((at < 0 ? pair : pair.Substring(0, at)).Replace('+', ' '));
                var value = at < 0 ? string.Empty : Uri.UnescapeDataString(pair.Substring(at + 1).Replace('+', ' '));
                List<string> values;
                if (!store.TryGetValue(key, out values)) store[key] = values = new List<string>();
                values.Add(value);
            }
            return new ReadableStringCollection(store.ToDictionary(p => p.Key, p => p.Value.ToArray(), StringComparer.OrdinalIgnoreCase));
        }
    }

    public interface IHeaderDictionary : IReadableStringCollection, IDictionary<string, string[]>
    {
        new string this[string key] { get; set; }
        void Set(string key, string value);
    }

    public sealed class HeaderDictionary : Dictionary<string, string[]>, IHeaderDictionary
    {
        public HeaderDictionary() : base(StringComparer.OrdinalIgnoreCase) { }

        public new string this[string key]
        {
            get { return Get(key); }
            set { Set(key, value); }
        }

        public string Get(string key)
        {
            string[] values;
            return TryGetValue(key, out values) ? string.Join(",", values) : null;
        }

        public IList<string> GetValues(string key)
        {
            string[] values;
            return TryGetValue(key, out values) ? values : null;
        }

        public void Set(string key, string value)
        {
            if (value == null) Remove(key);
            else base[key] = new[] { value };
        }
    }

    public interface IOwinRequest
    {
        string Method { get; set; }
        PathString PathBase { get; set; }
        PathString Path { get; set; }
        IReadableStringCollection Query { get; }
        IHeaderDictionary Headers { get; }
        Stream Body { get; set; }
        string ContentType { get; }
        string RemoteIpAddress { get; }
        string LocalIpAddress { get; }
        Task<IFormCollection> ReadFormAsync();
    }

    public interface IOwinResponse
    {
        int StatusCode { get; set; }
        string ContentType { get; set; }
        IHeaderDictionary Headers { get; }
        Stream Body { get; set; }
        void Write(string text);
        Task WriteAsync(string text);
    }

    public interface IOwinContext
    {
        IOwinRequest Request { get; }
        IOwinResponse Response { get; }
        IDictionary<string, object> Environment { get; }
        T Get<T>(string key);
        IOwinContext Set<T>(string key, T value);
    }

    public sealed class OwinRequest : IOwinRequest
    {
        IFormCollection _form;

        public OwinRequest()
        {
            Headers = new HeaderDictionary();
            Query = new ReadableStringCollection(new Dictionary<string, string[]>());
            Body = Stream.Null;
        }

        public string Method { get; set; }
        public PathString PathBase { get; set; }
        public PathString Path { get; set; }
        public IReadableStringCollection Query { get; set; }
        public IHeaderDictionary Headers { get; private set; }
        public Stream Body { get; set; }
        public string ContentType { get { return Headers["Content-Type"]; } }
        public string RemoteIpAddress { get; set; }
        public string LocalIpAddress { get; set; }

        /// <summary>Reads a url-encoded body once; later calls give the same form.</summary>
        public Task<IFormCollection> ReadFormAsync()
        {
            if (_form == null)
            {
                var isForm = (ContentType ?? string.Empty).StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase);
                using (var reader = new StreamReader(Body, Encoding.UTF8, false, 4096, true))
                    _form = ReadableStringCollection.Parse(isForm ? reader.ReadToEnd() : string.Empty);
            }
            return Task.FromResult(_form);
        }
    }

    public sealed class OwinResponse : IOwinResponse
    {
        public OwinResponse()
        {
            StatusCode = 200;
            Headers = new HeaderDictionary();
            Body = new MemoryStream();
        }

        public int StatusCode { get; set; }

        public string ContentType
        {
            get { return Headers["Content-Type"]; }
            set { Headers.Set("Content-Type", value); }
        }

        public IHeaderDictionary Headers { get; private set; }
        public Stream Body { get; set; }

        public void Write(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            Body.Write(bytes, 0, bytes.Length);
        }

        public Task WriteAsync(string text)
        {
            Write(text);
            return Task.FromResult(0);
        }
    }

    public sealed class OwinContext : IOwinContext
    {
        public OwinContext(OwinRequest request, OwinResponse response)
        {
            Request = request;
            Response = response;
            // In Katana the request, response and context all wrap one OWIN environment dictionary
            // that holds the owin.* keys. Here Environment starts empty and is shared with
            // nothing, so Get sees only values stored earlier through Set.
            Environment = new Dictionary<string, object>();
        }

        public IOwinRequest Request { get; private set; }
        public IOwinResponse Response { get; private set; }
        public IDictionary<string, object> Environment { get; private set; }

        public T Get<T>(string key)
        {
            object value;
            // A stored value of another type gives default(T) here, while Katana's Get<T> casts
            // the value and so throws InvalidCastException.
            return Environment.TryGetValue(key, out value) && value is T ? (T)value : default(T);
        }

        public IOwinContext Set<T>(string key, T value)
        {
            Environment[key] = value;
            return this;
        }
    }
}
