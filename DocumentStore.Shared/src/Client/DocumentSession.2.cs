/*
 * Forwards document-store operations to a REST client: listing collections, import and export go
 * through its HTTP calls, and collection objects are built on first request and cached. Typed
 * collections are cached per CLR type and named by Conventions, while JSON collections are cached
 * by name, ignoring case. One lock covers both caches, so concurrent GetCollection calls get a
 * single instance per key. Export streams the server's response into the caller's stream and then
 * disposes the response.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CaltaBex.Common;

namespace CaltaBex.Client
{
    public sealed class DocumentSession : IDocumentSession
    {
        /// <summary>
        /// Passes the handler, token, connection name and headers to RestClient.Create, then wraps
        /// the resulting client in a new session.
        /// </summary>
        public static IDocumentSession Open(Action<JObject> handle, string authToken, string connectionName = @"storage", IDictionary<string, string> headers = null)
        {
            return new DocumentSession(RestClient.Create(handle, authToken, connectionName, headers, null));
        }

        /// <summary>
        /// Values are DocumentCollection&lt;T&gt; instances stored as object, since one dictionary
        /// cannot hold different generic types; GetCollection&lt;T&gt; casts them back by key.
        /// </summary>
        readonly Dictionary<Type, object> _typedCollections = new Dictionary<Type, object>();
        /// <summary>
        /// Lookups ignore case, so "Orders" and "orders" return the same collection instance.
        /// </summary>
        readonly Dictionary<string, IDocumentCollection<JObject>> _collections = new Dictionary<string, IDocumentCollection<JObject>>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Shared by both caches, so creating and storing a collection cannot race with another
        /// thread's lookup.
        /// </summary>
        readonly object _lock = new object();

        public DocumentSession(RestClient client)
        {
            if (client == null) {
                throw new ArgumentNullException(nameof(client));
            }
            Client = client;
        }

        public DocumentSession(Action<JObject> handle, string endpoint, string authToken) : this(new RestClient(handle, endpoint, authToken, null, null)) { }

        internal RestClient Client { get; private set; }

        public string Endpoint { get { return Client.Endpoint; } }

        public void Dispose()
        {
        }

        public string[] GetCollections()
        {
            // A response that is not an array yields an empty list.
            JArray array = Client.Get(@"collections", null) as JArray ?? new JArray();
            // Each array element becomes text through its own ToString.
            return array.Select(x => x.ToString()).ToArray();
        }

        public IDocumentCollection<T> GetCollection<T>()
        {
            // This cache is separate from the named one, so GetCollection<T>() and
            // GetCollection(name) return different objects even when the names match.
            var name = Conventions.GetCollectionName<T>();
            lock (_lock) {
                object collection;
                var t = typeof(T);
                if (!_typedCollections.TryGetValue(t, out collection)) {
                    collection = new DocumentCollection<T>(this, name);
                    _typedCollections[t] = collection;
                }
                return (DocumentCollection<T>)collection;
            }
        }

        public IDocumentCollection<JObject> GetCollection(string name)
        {
            // An empty string also raises ArgumentNullException, not ArgumentException.
            if (String.IsNullOrEmpty(name)) {
                throw new ArgumentNullException(nameof(name));
            }
            lock (_lock) {
                IDocumentCollection<JObject> collection;
                if (!_collections.TryGetValue(name, out collection)) {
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

        public Type GetDocumentType(string collectionName)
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
            Client.PostStream(@"import", stream, null);
        }

        public void Export(Stream stream, HashSet<string> include = null, HashSet<string> exclude = null, bool zip = false)
        {
            // Include, exclude and zip go in the request body; the using disposes only the
            // response stream, and the target stream stays open for the caller.
            using(var backup = Client.PostAndReadStream(@"export", new { include = include, exclude = exclude, zip = zip }, null)) {
                CopyStream(backup, stream);
            }
        }

        /// <summary>
        /// Copies in 32 KB chunks until Read returns 0; neither stream is flushed, closed or
        /// rewound here.
        /// </summary>
        static void CopyStream(Stream from, Stream to)
        {
            byte[] buffer = new byte[32*1024];
            int l;
            while((l = from.Read(buffer, 0, buffer.Length)) > 0) {
                to.Write(buffer, 0, l);
            }
        }
    }
}
