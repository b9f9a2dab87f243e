/*
 * Holds two multicast callbacks, one run before a document is exported to a zip and one before
 * export to JSON. Registering adds to the list, and Fire runs every callback registered for the
 * chosen kind, in order.
 */
using System;
using System.IO;
using CaltaBex.Common;
using Newtonsoft.Json.Linq;

namespace CaltaBex.Documents
{
    public class ExportHandler
    {
        private Action<ExportHandlerArgs> _beforeExportToZipHandler;
        private Action<ExportHandlerArgs> _beforeExportToJsonHandler;

        public void BeforeExportToZipHandlerToZip(Action<ExportHandlerArgs> action)
        {
            // += appends, so registering the same action twice runs it twice.
            _beforeExportToZipHandler += action;
        }

        public void BeforeExportToJsonHandler(Action<ExportHandlerArgs> action)
        {
            _beforeExportToJsonHandler += action;
        }

        public void Fire(ExportHandlerKind kind, ExportHandlerArgs args)
        {
            switch (kind)
            {
                case ExportHandlerKind.BeforeExportToZip:
                    // With nothing registered, firing this kind does nothing.
                    if (_beforeExportToZipHandler != null)
                        _beforeExportToZipHandler(args);
                    break;
                case ExportHandlerKind.BeforeExportToJson:
                    if (_beforeExportToJsonHandler != null)
                        _beforeExportToJsonHandler(args);
                    break;
                default:
                    // Any kind other than the two handled ones throws.
                    throw new ArgumentOutOfRangeException("kind");
            }
        }
    }

    public sealed class ExportHandlerArgs
    {
        /// <summary>
        /// Each constructor sets only one of Document and Data; the other stays null.
        /// </summary>
        public ExportHandlerArgs(IDocumentEnvelope<JObject> document, string collectionName)
        {
            Document = document;
            CollectionName = collectionName;
        }

        public ExportHandlerArgs(Stream data, string collectionName)
        {
            Data = data;
            CollectionName = collectionName;
        }

        public IDocumentEnvelope<JObject> Document { get; set; }
        public Stream Data { get; set; }
        public string CollectionName { get; private set; }
    }
}
