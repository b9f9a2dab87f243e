/*
 * Collects engine settings and callbacks. Build then creates the DocumentEngine, registers each
 * added document type in order, and only afterwards runs the trigger, import and export callbacks
 * against the engine's objects. Each new trigger or import callback is added after the earlier
 * ones, while each export callback replaces the previous one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CaltaBex.Common;

namespace CaltaBex.Documents
{
    public sealed class EngineBuilder
    {
        public EngineBuilder()
        {
            this.DocTypes = new List<Type>();
            this.Triggers = triggers => { };
            this.ImportHandlers = handlers => { };
            this.ExportHandler = handler => { };
        }

        private Action<DocumentEngineTriggers> Triggers { get; set; }
        private Action<DocumentEngineImportHandlers> ImportHandlers { get; set; }
        private Action<ExportHandler> ExportHandler { get; set; }

        public IList<Type> DocTypes { get; private set; }

        public IDocumentEngine Build()
        {
            // DbFile is the only required setting; CreateNew defaults to false and
            // TemporaryExpirationPeriod to 0.
            if (this.DbFile == null)
                throw new InvalidOperationException("DbFile is not set");

            var doc  = new DocumentEngine(this.CreateNew, this.DbFile, this.TemporaryExpirationPeriod);

            foreach (var type in DocTypes)
            {
                doc.AddDocumentType(type);
            }

            this.Triggers(doc.Triggers);
            this.ImportHandlers(doc.ImportHandlers);
            this.ExportHandler(doc.ExportHandler);

            return doc;
        }

        public EngineBuilder AddDocumentType<T>()
        {
            this.DocTypes.Add(typeof(T));
            return this;
        }

        public EngineBuilder AddDocumentType(Type docType)
        {
            this.DocTypes.Add(docType);
            return this;
        }

        public FileInfo DbFile { get; set; }

        public string DbFileName
        {
            // The getter needs DbFile to be set; the setter builds DbFile from the path.
            get { return this.DbFile.FullName; }
            set { this.DbFile = new FileInfo(value); }
        }

        public bool CreateNew { get; set; }

        public int TemporaryExpirationPeriod { get; set; }

        public EngineBuilder WithTriggers(Action<DocumentEngineTriggers> defineTriggers)
        {
            var old = this.Triggers;
            // Chains onto the existing callback, so calling WithTriggers(A) and then
            // WithTriggers(B) runs A and then B on the same triggers object.
            this.Triggers = triggers =>
            {
                old(triggers);
                defineTriggers(triggers);
            };

            return this;
        }

        public EngineBuilder WithImportHandlers(Action<DocumentEngineImportHandlers> defineImportHandlers)
        {
            var old = this.ImportHandlers;
            this.ImportHandlers = handlers =>
            {
                old(handlers);
                defineImportHandlers(handlers);
            };

            return this;
        }

        public EngineBuilder WithExportHandler(Action<ExportHandler> defineExportHandler)
        {
            // Replaces rather than chains, so only the last export callback is applied.
            this.ExportHandler = defineExportHandler;
            return this;
        }
    }
}
