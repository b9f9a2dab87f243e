/*
 * Keeps before-import and after-import callbacks per collection, keyed by the collection name
 * derived from a document type. Both registration and firing look up a collection's handler with
 * GetOrAdd, so firing for a collection with no callbacks creates an empty handler and does
 * nothing. Before-import arguments carry the parsed document, the raw data and a mapper.
 * After-import arguments carry only the session, collection, id and version.
 */
using System;
using System.Collections.Concurrent;
using CaltaBex.Common;
using Newtonsoft.Json.Linq;

namespace CaltaBex.Documents
{
    public sealed class DocumentEngineImportHandlers
    {
        private readonly ConcurrentDictionary<string, ImportHandler> _importHandlers = new ConcurrentDictionary<string, ImportHandler>();

        public void BeforeImport<T>(Action<BeforeImportHandlerArgs> action)
        {
            // Conventions maps the type to a collection name, so two types with the same
            // collection name share one handler.
            var collectionName = Conventions.GetCollectionName<T>();
            GetImportHandler(collectionName).BeforeImportHandler(action);
        }

        public void AfterImport<T>(Action<AfterImportHandlerArgs> action)
        {
            var collectionName = Conventions.GetCollectionName<T>();
            GetImportHandler(collectionName).AfterImportHandler(action);
        }

        internal void FireImport(HandlerKind kind, ImportHandlerArgs args)
        {
            // Routes by args.CollectionName, which must match the name Conventions gives for the
            // type the callbacks were registered with.
            GetImportHandler(args.CollectionName).Fire(kind, args);
        }

        private ImportHandler GetImportHandler(string collectionName)
        {
            // Under contention GetOrAdd may run the factory more than once, but only one instance
            // is stored and returned to every caller.
            return _importHandlers.GetOrAdd(collectionName, _ => new ImportHandler());
        }

        private class ImportHandler
        {
            private Action<BeforeImportHandlerArgs> _beforeImportHandler;
            private Action<AfterImportHandlerArgs> _afterImportHandler;

            public void BeforeImportHandler(Action<BeforeImportHandlerArgs> action)
            {
                // Multicast: callbacks run in the order they were registered.
                _beforeImportHandler += action;
            }

            public void AfterImportHandler(Action<AfterImportHandlerArgs> action)
            {
                _afterImportHandler += action;
            }

            public void Fire(HandlerKind kind, ImportHandlerArgs args)
            {
                switch (kind)
                {
                    case HandlerKind.BeforeImport:
                        if (_beforeImportHandler != null)
                            _beforeImportHandler((BeforeImportHandlerArgs) args);
                        break;
                    case HandlerKind.AfterImport:
                        if (_afterImportHandler != null)
                            _afterImportHandler((AfterImportHandlerArgs) args);
                        break;
                    default:
                        // Only the two import kinds are accepted.
                        throw new ArgumentOutOfRangeException("kind");
                }
            }
        }
    }

    public abstract class ImportHandlerArgs
    {
        protected ImportHandlerArgs(IDocumentSession session, string collectionName, DocumentId id, int version)
        {
            // Session is required; collectionName and id are not checked.
            if (session == null)
                throw new ArgumentNullException("session");

            Session = session;
            CollectionName = collectionName;
            Id = id;
            Version = version;
        }

        public IDocumentSession Session { get; private set; }
        public string CollectionName { get; private set; }
        public DocumentId Id { get; private set; }
        public int Version { get; private set; }
    }

    public sealed class BeforeImportHandlerArgs : ImportHandlerArgs
    {
        public BeforeImportHandlerArgs(IDocumentSession session, IImportMapper mapper, string collectionName, DocumentId id, int version,
                                       JObject document, byte[] data)
            : base(session, collectionName, id, version)
        {
            // Mapper is required; document and data may be null.
            if (mapper == null)
                throw new ArgumentNullException("mapper");

            Document = document;
            Mapper = mapper;
            Data = data;
        }

        /// <summary>
        /// Public setters let a handler assign a new document or new data on the arguments object.
        /// </summary>
        public JObject Document { get; set; }
        public byte[] Data { get; set; }
        public IImportMapper Mapper { get; private set;  }
    }

    public sealed class AfterImportHandlerArgs : ImportHandlerArgs
    {
        public AfterImportHandlerArgs(IDocumentSession session, string collectionName, DocumentId id, int version)
            : base(session, collectionName, id, version)
        { }
    }
}
