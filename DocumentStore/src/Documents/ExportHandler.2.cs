using System;
using CaltaBex.Common;
using Newtonsoft.Json.Linq;
using System.IO;

namespace CaltaBex.Documents {
    /// <summary>
    /// Export handler arguments.
    /// </summary>
    public sealed class ExportHandlerArgs {
        /// <summary>
        /// Document is set and Data stays null; the Stream overload below does the reverse, so a
        /// handler has to check which one it got.
        /// </summary>
        public ExportHandlerArgs(IDocumentEnvelope<JObject> document, string collectionName) {
            Document = document;
            CollectionName = collectionName;
        }

        public ExportHandlerArgs(Stream data, string collectionName) {
            Data = data;
            CollectionName = collectionName;
        }

        /// <summary>
        /// The document being exported.
        /// </summary>
        public IDocumentEnvelope<JObject> Document { get; set; }

        public Stream Data { get; set; }

        public string CollectionName { get; private set; }
    }

    /// <summary>
    /// Handlers for exported data which should be modified, in many cases.
    /// </summary>
    public class ExportHandler {
        /// <summary>
        /// Multicast delegates stay null until a handler is added, which is why Fire checks for
        /// null before invoking.
        /// </summary>
        Action<ExportHandlerArgs> _beforeExportToZipHandler;
        Action<ExportHandlerArgs> _beforeExportToJsonHandler;

        /// <summary>
        /// Adds a new handler for the before export which occurs at zip file creation phase.
        /// </summary>
        /// <param name="action">This handler is executed in context of the exported document.</param>
        public void BeforeExportToZipHandlerToZip(Action<ExportHandlerArgs> action) {
            // Each call appends another handler rather than replacing one, and all of them run in
            // the order they were added.
            _beforeExportToZipHandler += action;
        }

        /// <summary>
        /// Adds a new handle for before export which occurs when json is created.
        /// </summary>
        /// <param name="action">This handler is executed in context of the exported document.</param>
        public void BeforeExportToJsonHandler(Action<ExportHandlerArgs> action) {
            _beforeExportToJsonHandler += action;
        }

        /// <summary>
        /// A handler exception propagates to the caller and stops the remaining handlers in the
        /// chain. An undefined kind throws even if no handlers are registered.
        /// </summary>
        public void Fire(ExportHandlerKind kind, ExportHandlerArgs args) {
            switch (kind) {
                case ExportHandlerKind.BeforeExportToZip:
                    if (_beforeExportToZipHandler != null) {
                        _beforeExportToZipHandler(args);
                    }
                    break;
                case ExportHandlerKind.BeforeExportToJson:
                    if (_beforeExportToJsonHandler != null) {
                        _beforeExportToJsonHandler(args);
                    }
                    break;
                default:
                    throw new ArgumentOutOfRangeException("kind");
            }
        }
    }
}
