/*
 * Collects settings and configuration callbacks; Build then creates the engine and applies them in
 * order: extra document types, then the trigger, import handler and export handler callbacks, each
 * run against the engine's own registries. Trigger and import callbacks build up across calls,
 * whereas a later export callback replaces the earlier one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CaltaBex.Common;
using CaltaBex.Esent;
using Microsoft.Isam.Esent.Interop;

namespace CaltaBex.Documents
{
    /// <summary>
    /// A class that allows you to build a <see cref="IDocumentEngine"/>
    /// </summary>
    public sealed class EngineBuilder
    {
        /// <summary>
        /// Each starts as a no-op delegate, so Build can call it without a null check.
        /// </summary>
        private Action<DocumentEngineTriggers> Triggers { get; set; }
        private Action<DocumentEngineImportHandlers> ImportHandlers { get; set; }
        private Action<ExportHandler> ExportHandler { get; set; }

        public EngineBuilder()
        {
            DocTypes = new List<Type>();
            Triggers = delegate {  };
            ImportHandlers = delegate {  };
            ExportHandler = delegate {  };
        }

        public IList<Type> DocTypes { get; private set; }

        public IDocumentEngine Build()
        {
            // Only DbFile (or DbFileName) must be set; with the defaults, CreateNew false opens an
            // existing file and a period of 0 disables temporary expiration.
            if (DbFile == null)
                throw new InvalidOperationException("DbFile is not set");

            var documentEngine = new DocumentEngine(CreateNew, DbFile, TemporaryExpirationPeriod);
            // These types are added after the engine's built-in ones; a type whose collection name
            // is already registered is ignored.
            foreach (var type in DocTypes)
                documentEngine.AddDocumentType(type);
            Triggers(documentEngine.Triggers);
            ImportHandlers(documentEngine.ImportHandlers);
            ExportHandler(documentEngine.ExportHandler);
            return documentEngine;
        }

        public EngineBuilder AddDocumentType<T>()
        {
            DocTypes.Add(typeof(T));
            return this;
        }

        public EngineBuilder AddDocumentType(Type docType)
        {
            DocTypes.Add(docType);
            return this;
        }

        public FileInfo DbFile { get; set; }

        /// <summary>
        /// Gets or sets the name of the database file.
        /// </summary>
        public string DbFileName
        {
            // Throws NullReferenceException when DbFile has not been set.
            get { return DbFile.FullName; }
            set { DbFile = new FileInfo(value); }
        }

        public bool CreateNew { get; set; }

        public int TemporaryExpirationPeriod { get; set; }

        /// <summary>
        /// Add triggers to engine
        /// </summary>
        public EngineBuilder WithTriggers(Action<DocumentEngineTriggers> defineTriggers)
        {
            // Captures the current delegate so the new one runs after all earlier ones; for
            // example, WithTriggers(a).WithTriggers(b) runs a and then b.
            var oldTriggers = Triggers;
            Triggers = triggers =>
                {
                    oldTriggers(triggers);
                    defineTriggers(triggers);
                };

            return this;
        }

        /// <summary>
        /// Add import hanlders to engine
        /// </summary>
        public EngineBuilder WithImportHandlers(Action<DocumentEngineImportHandlers> defineImportHandlers)
        {
            var old = ImportHandlers;
            ImportHandlers = handlers =>
            {
                old(handlers);
                defineImportHandlers(handlers);
            };

            return this;
        }

        /// <summary>
        /// Add document export handler to engine
        /// </summary>
        public EngineBuilder WithExportHandler(Action<ExportHandler> defineExportHandler)
        {
            // Replaces rather than chains: only the last callback given is applied.
            ExportHandler = defineExportHandler;

            return this;
        }
    }
}
