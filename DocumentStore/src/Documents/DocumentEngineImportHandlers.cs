using System;
using System.Collections.Concurrent;
using CaltaBex.Common;

namespace CaltaBex.Documents {
    /// <summary>
    /// Before import handler arguments.
    /// </summary>
    public sealed class BeforeImportHandlerArgs : ImportHandlerArgs {
        /// <summary>
        /// Mapper is the only argument rejected when null. Document and Data may be null.
        /// </summary>
        public BeforeImportHandlerArgs(IDocumentSession session, IImportMapper mapper, 
            string collectionName, DocumentId id, int version, Newtonsoft.Json.Linq.JObject document, byte[] data)
            : base(session, collectionName, id, version) {
            if (mapper == null) {
                throw new ArgumentNullException("mapper");
            }
            Document = document;
            Mapper = mapper;
            Data = data;
        }

        /// <summary>
        /// Settable, so a before-import handler can replace the document that is later written.
        /// </summary>
        public Newtonsoft.Json.Linq.JObject Document { get; set; }

        public byte[] Data { get; set; }

        public IImportMapper Mapper { get; private set; }
    }

    /// <summary>
    /// After import handler arguments.
    /// </summary>
    public sealed class AfterImportHandlerArgs : ImportHandlerArgs {
        public AfterImportHandlerArgs(IDocumentSession session, string collectionName, DocumentId id, int version)
            : base(session, collectionName, id, version) {
        }
    }

    /// <summary>
    /// Shared immutable parameters for import handlers.
    /// </summary>
    public abstract class ImportHandlerArgs {
        /// <summary>
        /// Id may be null for a document that has no id. Only session is required.
        /// </summary>
        protected ImportHandlerArgs(IDocumentSession session, string collectionName, DocumentId id, int version) {
            // id == null called when document does not have an id.

            if (session == null) {
                throw new ArgumentNullException("session");
            }

            Session = session;
            CollectionName = collectionName;
            Id = id;
            Version = version;
        }

        /// <summary>
        /// An open session in context of which the document is imported.
        /// </summary>
        public IDocumentSession Session { get; private set; }

        /// <summary>
        /// Name of the target collection.
        /// </summary>
        public string CollectionName { get; private set; }

        /// <summary>
        /// An id of the imported document.
        /// </summary>
        public DocumentId Id { get; private set; }

        /// <summary>
        /// Version of the imported document.
        /// </summary>
        public int Version { get; private set; }
    }

    /// <summary>
    /// Handlers for imported data which may be processed or modified
    /// before it is later updated/inserted or immediately after such operation.
    /// </summary>
    public sealed class DocumentEngineImportHandlers {
        /// <summary>
        /// Keyed by collection name with the default ordinal, case-sensitive comparer, unlike the
        /// trigger map, which ignores case.
        /// </summary>
        readonly ConcurrentDictionary<string, ImportHandler> _importHandlers = new ConcurrentDictionary<string, ImportHandler>();

        /// <summary>
        /// Adds a new handler for the before import event.
        /// </summary>
        /// <param name="action">This handler is executed in context of the imported document.</param>
        public void BeforeImport<T>(Action<BeforeImportHandlerArgs> action) {
            string collectionName = Conventions.GetCollectionName<T>();
            ImportHandler handler = GetImportHandler(collectionName);
            handler.BeforeImportHandler(action);
        }

        /// <summary>
        /// Adds a new handler for the after update/insert.
        /// </summary>
        /// <param name="action">This handler is executed in context of the imported document.</param>
        public void AfterImport<T>(Action<AfterImportHandlerArgs> action) {
            string collectionName = Conventions.GetCollectionName<T>();
            ImportHandler handler = GetImportHandler(collectionName);
            handler.AfterImportHandler(action);
        }

        /// <summary>
        /// Looking up an unknown collection creates and stores an empty handler, so firing never
        /// fails on a missing entry.
        /// </summary>
        internal void FireImport(HandlerKind kind, ImportHandlerArgs args) {
            ImportHandler handler = GetImportHandler(args.CollectionName);
            handler.Fire(kind, args);
        }

        /// <summary>
        /// GetOrAdd keeps one handler per collection when two threads register at once.
        /// </summary>
        ImportHandler GetImportHandler(string collectionName) {
            return _importHandlers.GetOrAdd(collectionName, _ => new ImportHandler());
        }

        sealed class ImportHandler {
            // Events, so that adding a handler is atomic.
            event Action<BeforeImportHandlerArgs> _beforeImportHandler;
            event Action<AfterImportHandlerArgs> _afterImportHandler;

            public void BeforeImportHandler(Action<BeforeImportHandlerArgs> action) {
                _beforeImportHandler += action;
            }

            public void AfterImportHandler(Action<AfterImportHandlerArgs> action) {
                _afterImportHandler += action;
            }

            public void Fire(HandlerKind kind, ImportHandlerArgs args) {
                switch (kind) {
                    case HandlerKind.BeforeImport:
                        if (_beforeImportHandler != null) {
                            // The cast assumes BeforeImport is always fired with
                            // BeforeImportHandlerArgs. Any other args type throws
                            // InvalidCastException.
                            _beforeImportHandler((BeforeImportHandlerArgs) args);
                        }
                        break;
                    case HandlerKind.AfterImport:
                        if (_afterImportHandler != null) {
                            _afterImportHandler((AfterImportHandlerArgs) args);
                        }
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("kind");
                }
            }
        }
    }
}
