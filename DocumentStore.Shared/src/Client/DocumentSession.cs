/*
 * Client-side session that reaches the document store through a RestClient and hands out
 * collection objects bound to itself. Collections are cached per session: typed ones by CLR type
 * and untyped ones by case-insensitive name. One lock guards both caches, so concurrent callers
 * asking for the same key get the same instance. Import and export pass streams through the
 * client, and impersonation throws in client mode.
 */
namespace CaltaBex.Client
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Common;
    using Newtonsoft.Json.Linq;

    public sealed class DocumentSession : IDocumentSession
    {
        /// <summary>
        /// Builds the RestClient from the handler, token, connection name and optional headers;
        /// "storage" is the connection name used when none is given.
        /// </summary>
        public static IDocumentSession Open(Action<JObject> handle, string authToken, string connectionName = "storage",
            IDictionary<String, String> headers = null)
        {
            return new DocumentSession(RestClient.Create(handle, authToken, connectionName, headers));
        }

        /// <summary>
        /// Keyed with invariant-culture, case-insensitive comparison, so "Orders" and "orders"
        /// share one instance.
        /// </summary>
        private readonly Dictionary<String, IDocumentCollection<JObject>> _collections = new Dictionary<string, IDocumentCollection<JObject>>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Values are stored as object because each has a different generic type;
        /// GetCollection&lt;T&gt; casts them back.
        /// </summary>
        private readonly Dictionary<Type, object> _typedCollections = new Dictionary<Type, object>();
        private readonly object _lock = new object();

        public DocumentSession(RestClient client)
        {
            if (client == null)
            {
                throw new ArgumentNullException("client");
            }
            this.Client = client;
        }

        public DocumentSession(Action<JObject> handle, String endpoint, String authToken)
            :this(new RestClient(handle, endpoint, authToken))
        {
        }

        internal RestClient Client { get; private set; }

        public String Endpoint { get { return this.Client.Endpoint; } }

        public void Dispose()
        {
        }

        public String[] GetCollections()
        {
            // An empty path addresses the endpoint root; a reply that is not a JSON array yields
            // an empty result, and each element's string form becomes a collection name.
            return (this.Client.Get("") as JArray ?? new JArray()).Select(x => x.ToString()).ToArray();
        }

        public IDocumentCollection<T> GetCollection<T>()
        {
            // Computed before taking the lock and used only when a new collection is created; the
            // cache key is the type, not this name.
            var name = Conventions.GetCollectionName<T>();
            lock (_lock)
            {
                object collection;
                var type = typeof (T);
                if (!_typedCollections.TryGetValue(type, out collection))
                {
                    collection = new DocumentCollection<T>(this, name);
                    _typedCollections[type] = collection;
                }
                return (DocumentCollection<T>)collection;
            }
        }

        public IDocumentCollection<JObject> GetCollection(String name)
        {
            // Null or empty names are rejected before any cache lookup.
            if (String.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }
            lock (_lock)
            {
                IDocumentCollection<JObject> collection;
                if (!_collections.TryGetValue(name, out collection))
                {
                    collection = new DocumentCollection<JObject>(this, name);
                    _collections[name] = collection;
                }
                return collection;
            }
        }

        public void ApplyChanges()
        {
        }

        public IUser GetCurrentUser()
        {
            return null;
        }

        public Type GetDocumentType(String collectionName)
        {
            return null;
        }

        public IDocumentSession Impersonate(IUser user)
        {
            throw new NotImplementedException("Is not available in client mode for security reasons");
        }

        public IDocumentSession Impersonate(IUser user, bool silentModification)
        {
            throw new NotImplementedException("Is not available in client mode for security reasons");
        }

        public Stream OpenAttachmentRead(int id)
        {
            throw new NotImplementedException();
        }

        public void Import(Stream stream, ImportOptions options = null)
        {
            this.Client.PostStream("import", stream);
        }

        public void Export(Stream stream, HashSet<string> include = null, HashSet<string> exclude = null, bool zip = false)
        {
            // The include and exclude sets and the zip flag go to the client as one anonymous
            // object; the response stream is disposed once copied.
            using (var replay = this.Client.PostAndReadStream("export", new { include, exclude, zip }))
            {
                CopyStream(replay, stream);
            }
        }

        private static void CopyStream(Stream from, Stream to)
        {
            // 1 << 15 = 32768 bytes per read.
            const int bufferLength = 1 << 15;
            var buffer = new byte[bufferLength];
            int length;
            // Copies until Read returns 0, the end of the source; only the bytes actually read are
            // written, so a short final read is handled. The target is neither flushed nor rewound
            // here.
            while ((length = from.Read(buffer, 0, buffer.Length)) > 0)
            {
                to.Write(buffer, 0, length);
            }
        }
    }
}
