/*
 * Caches each user's working copy of a semantic model in memory, keyed by model id and user name,
 * and writes unsaved copies back as draft documents on a timer. GetSemanticModel serves a copy
 * from the cache, or loads the user's draft and falls back to the published model, and marks the
 * entry unsaved. Each timer tick first evicts entries saved longer ago than the clear interval,
 * then saves every unsaved entry through its own session. Loading also copies an embedded SQLite
 * resource to a file under App_Data and points the SQLite data sources at that file. Ticks and
 * Dispose take the same lock on the timer object.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Timers;
using ActiveReports.DataModel.SemanticModeling;
using ActiveReports.DataModel.SemanticModeling.Definition;
using ActiveReports.Server.Diagnostics;
using ActiveReports.Server.Documents;
using ActiveReports.Server.Extensions;
using ActiveReports.Server.Security;
using ActiveReports.Server.Storage;
using ActiveReports.Server.Utilities;
using CaltaBex;
using CaltaBex.Common;
using CaltaBex.Linq;
using Timer = System.Timers.Timer;
using IServiceProvider = ActiveReports.Server.Servicing.IServiceProvider;

namespace ActiveReports.Server.RestApi.Servicing
{
    /// <summary>
    /// Only the timer ticks and Dispose write drafts to the store; reads only mark entries for
    /// saving.
    /// </summary>
    sealed internal class ModelDraftStorage : IModelDraftStorage, IDisposable
    {
        private readonly IDocumentEngine _store;
        /// <summary>
        /// Fires every autoSaveInterval; the instance is also the lock object that ticks and
        /// Dispose share.
        /// </summary>
        private readonly Timer _hashWorkerTimer;
        /// <summary>
        /// How long an entry may stay cached after its last save before a tick evicts it.
        /// </summary>
        private readonly TimeSpan _clearHashInterval;
        /// <summary>
        /// A null LastSaveDate means the entry was read since its last save and still has to be
        /// saved.
        /// </summary>
        private readonly ConcurrentDictionary<ModelDraftKey, ModelHashValue> _semanticModels = new ConcurrentDictionary<ModelDraftKey, ModelHashValue>();
        private bool _disposed;

        public ModelDraftStorage(IDocumentEngine store, TimeSpan autoSaveInterval, TimeSpan clearHashInterval)
        {
            if (store == null)
                throw new ArgumentNullException("store");
            _store = store;
            _clearHashInterval = clearHashInterval;
            // System.Timers.Timer raises Elapsed on a thread-pool thread and repeats by default;
            // the interval must be positive and fit in an Int32, or the constructor throws.
            _hashWorkerTimer = new Timer(autoSaveInterval.TotalMilliseconds);
            _hashWorkerTimer.Elapsed += OnHashWorkerTimerElapsed;
            _hashWorkerTimer.Start();
        }

        public SemanticModel GetSemanticModel(string modelId, IDocumentSession session)
        {
            ModelHashValue semanticModel;
            var key = CreateKey(modelId, session);
            // On a cache hit, callers get the same SemanticModel instance that others may have
            // edited; clearing LastSaveDate queues it for the next save and keeps it from being
            // evicted.
            if (_semanticModels.TryGetValue(key, out semanticModel))
            {
                semanticModel.LastSaveDate = null;
                return semanticModel.Model;
            }

            SemanticModel model;
            // The user's own draft takes priority; if there is none, GetModel throws
            // DocumentNotFoundException when the published model is also missing.
            var draft = GetModelDraft(modelId, session);
            if (draft != null)
                model = Load(draft, session);
            else
            {
                var doc = GetModel(modelId, session);
                model = Load(doc, session);
            }

            semanticModel = new ModelHashValue { Model = model, LastSaveDate = null };
            // If another thread cached this key in the meantime, this entry replaces it, so the
            // last loader wins.
            _semanticModels.AddOrUpdate(key, semanticModel, (draftKey, value) => semanticModel);
            return model;
        }

        public IDocumentEnvelope<ModelDraft> GetModelDraft(string modelId, IDocumentSession session)
        {
            var currentUser = session.GetCurrentUser().Name;
            var modelDrafts = session.GetCollection<ModelDraft>();
            // The draft id equals the model id, and the user match ignores case, as ModelDraftKey
            // does.
            var query = modelDrafts.Find(x => x.Id == modelId && x.User.Equals(currentUser, StringComparison.OrdinalIgnoreCase));
            return query.FirstOrDefault();
        }

        public IDocumentEnvelope<Model> GetModel(string modelId, IDocumentSession session)
        {
            var models = session.GetCollection<Model>();
            var model = models.Find(x => x.Id == modelId).FirstOrDefault();

            if (model == null)
                throw new DocumentNotFoundException(Conventions.GetCollectionName<Model>(), modelId);

            return model;
        }

        /// <summary>
        /// Only the cached entry is dropped; a stored draft document stays, so the next read loads
        /// it again.
        /// </summary>
        public void RemoveModelDraft(string modelId, IDocumentSession session)
        {
            var key = CreateKey(modelId, session);
            ModelHashValue semanticModel;
            _semanticModels.TryRemove(key, out semanticModel);
        }

        public void RemoveModelDrafts(string modelId)
        {
            ModelHashValue semanticModel;
            // Matches every user's entry for the model; ConcurrentDictionary.Keys returns a
            // snapshot, so removing keys inside the loop is allowed.
            var keys = _semanticModels.Keys.Where(key => key.ModelId == modelId);
            foreach (var key in keys)
            {
                _semanticModels.TryRemove(key, out semanticModel);
            }
        }

        public void Dispose()
        {
            // Stop the timer first so a tick does not save at the same time as the final save;
            // the lock waits for a running tick.
            lock (_hashWorkerTimer)
            {
                _disposed = true;
                _hashWorkerTimer.Stop();
                // Because _disposed is set first, a tick that was waiting on the lock returns
                // without saving after this final save.
                AutoSave();
            }
        }

        /// <summary>
        /// Parses the content stream of a model or draft document; throws when the document or its
        /// content is missing.
        /// </summary>
        private static SemanticModel Load<T>(IDocumentEnvelope<T> doc, IDocumentSession session) where T : Document
        {
            if (doc == null)
                throw new ArgumentNullException("doc");
            var stream = session.GetContent(doc);
            if (stream == null)
                throw new DocumentNotFoundException(Conventions.GetCollectionName<Model>(), doc.Id);
            SemanticModel model;
            using (stream)
            {
                var definition = new SemanticModelDefinition();
                definition.Load(stream);
                model = definition.Model;
            }
            return UpdateConnections(model, session);
            
        }

        private static SemanticModel UpdateConnections(SemanticModel model, IDocumentSession session)
        {
            // Models without this property are returned unchanged.
            var resourceIdProperty = model.CustomProperties.Find("EmbeddedResourceId");
            if(resourceIdProperty == null) {
                return model;
            }
            if (resourceIdProperty.Value == null)
                throw new InvalidOperationException("The model has no a proper resource id.");
            var resourceId = Convert.ToString(resourceIdProperty.Value);
            var resourceDoc = session.Get<Resource>(resourceId);
            if (resourceDoc == null)
                throw new DocumentNotFoundException(Conventions.GetCollectionName<Resource>(), resourceId);
            var resourceStream = session.GetContent(resourceDoc);
            if(resourceStream == null)
                throw new InvalidOperationException("The resource not found in the storage.");
            // The stream is read twice, once to hash it and again after a rewind to copy it, so
            // non-seekable content is buffered in memory.
            if (!resourceStream.CanSeek)
            {
                using (var original = resourceStream)
                    resourceStream = new MemoryStream(original.ToByteArray());
            }
            var hash = GetMd5Hash(resourceStream);
            // The file name is the lowercase MD5 hex of the content plus ".db" under App_Data, so
            // identical resources share one file.
            var dataBasePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.Combine("App_Data", Path.ChangeExtension(hash, "db")));
            var updateFile = true;
            if (File.Exists(dataBasePath))
            {
                using (var stream = File.OpenRead(dataBasePath))
                {
                    // An existing file is rewritten only when its own hash no longer matches its
                    // name, for example after a partial write.
                    updateFile = string.CompareOrdinal(hash, GetMd5Hash(stream)) != 0;
                }
            }
            if (updateFile)
            {
                var dir = Path.GetDirectoryName(dataBasePath);
                if (String.IsNullOrEmpty(dir)) throw new Exception("Directory name is null");
                Directory.CreateDirectory(dir);
                using (var stream = File.Create(dataBasePath))
                {
                    // Rewinds because hashing read from this stream.
                    resourceStream.Seek(0, SeekOrigin.Begin);
                    resourceStream.CopyTo(stream);
                }
            }
            resourceStream.Dispose();
            // Only data sources whose provider is SQLITE, ignoring case, get the new connection
            // string; the others keep theirs.
            foreach (var dataSource in model.DataSourceView.DataSources.Where((dataSource => (string.Equals(dataSource.Provider, "SQLITE", StringComparison.OrdinalIgnoreCase)))))
            {
                dataSource.ConnectionString = string.Format("Provider={0}; Data Source={1};", "SQLITE", dataBasePath);
            }
            return model;
        }

        private void OnHashWorkerTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Turning the timer off for the whole tick stops ticks from overlapping. On the
            // disposed path the return comes before the try, so the timer stays off.
            _hashWorkerTimer.Enabled = false;
            lock (_hashWorkerTimer)
            {
                if (_disposed)
                    return;
                try
                {
                    // Eviction runs first and only removes entries that were already saved, so it
                    // never drops unsaved work.
                    ClearHash();
                    AutoSave();
                }
                catch (Exception ex)
                {
                    DiagContext.RestApi.TraceError("Failed to auto save model draft by timer: {0}", ex);
                }
                finally
                {
                    _hashWorkerTimer.Enabled = true;
                }
            }
        }

        private void ClearHash()
        {
            // A null LastSaveDate counts as zero age, so the entry is kept. With a 30-minute
            // interval, an entry saved 31 minutes ago and not read since is removed, and its next
            // read loads the stored draft.
            var keysForUnloadModels =
                _semanticModels.Where(p => DateTime.Now - (p.Value.LastSaveDate ?? DateTime.Now) > _clearHashInterval).
                    Select(p => p.Key).ToArray();
            ModelHashValue semanticModel;
            foreach (var key in keysForUnloadModels)
            {
                _semanticModels.TryRemove(key, out semanticModel);
            }
        }

        private void AutoSave()
        {
            // A lazy query over the live dictionary; ConcurrentDictionary allows enumeration while
            // other threads change it.
            var notSavedModels = _semanticModels.Where(modelHash => modelHash.Value.LastSaveDate == null);
            foreach (var modelHash in notSavedModels)
            {
                // The session is built from the entry's user name and an Administrator role, so
                // GetModelDraft inside SaveDraft finds that user's draft.
                using (var session = _store.OpenSession(Users.Create(modelHash.Key.UserName, "", null, new[] { "Administrator" })))
                {
                    // Marked saved before it is saved, so a read during the save marks it unsaved
                    // again. Marked even if SaveDraft logs a failure, so a failed draft is not
                    // retried until it is read again.
                    modelHash.Value.LastSaveDate = DateTime.Now;
                    SaveDraft(session, modelHash.Key);
                    // Runs even when SaveDraft caught and logged an exception.
                    session.ApplyChanges();
                }
            }
        }

        private void SaveDraft(IDocumentSession session, ModelDraftKey hashKey)
        {
            try
            {
                ModelHashValue modelHashValue;
                // The entry may have been removed since the enumeration; if so, nothing is
                // written.
                if (!_semanticModels.TryGetValue(hashKey, out modelHashValue))
                    return;
                byte[] data = modelHashValue.Model.Serialize();
                // Throws if the published model is gone; the catch logs the error and no draft is
                // written.
                var model = GetModel(hashKey.ModelId, session);
                var modelDraft = GetModelDraft(hashKey.ModelId, session);
                if (modelDraft == null)
                {
                    var doc = new ModelDraft
                    {
                        Id = hashKey.ModelId,
                        Name = model.Value.Name,
                        User = hashKey.UserName
                    };
                    // A new draft takes the published model's name and is stored as active.
                    session.ModelDrafts().Add(doc, stream => stream.Write(data, 0, data.Length), string.Empty, DocumentStatus.Active);
                }
                else
                    session.ModelDrafts().Update(modelDraft.Id, modelDraft.Value, stream => stream.Write(data, 0, data.Length), string.Empty, false);
            }
            catch (Exception ex)
            {
                DiagContext.RestApi.TraceError("Failed to auto save model draft with id {0}: {1}", hashKey.ModelId, ex);
            }
        }

        /// <summary>
        /// Keys always use the session's current user, so each user has a separate copy of the same
        /// model.
        /// </summary>
        private static ModelDraftKey CreateKey(string modelId, IDocumentSession session)
        {
            var userName = session.GetCurrentUser().Name;
            return new ModelDraftKey(modelId, userName);
        }

        /// <summary>
        /// Returns lowercase hex with two characters per byte; a 16-byte MD5 gives 32 characters.
        /// </summary>
        private static string GetMd5Hash(Stream data)
        {
            var hash = HashCalculator.ComputeMD5(data);
            var sb = new StringBuilder();
            foreach (var b in hash)
            {
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Model ids compare ordinally and case-sensitively, and user names ignoring case;
        /// GetHashCode uses matching comparers, so equal keys hash the same.
        /// </summary>
        private struct ModelDraftKey
        {
            public readonly string ModelId;
            public readonly string UserName;

            public ModelDraftKey(string modelId, string userName)
            {
                ModelId = modelId;
                UserName = userName;
            }

            public override bool Equals(object obj)
            {
                if (!(obj is ModelDraftKey))
                    return false;
                var key = (ModelDraftKey)obj;
                return ModelId == key.ModelId && UserName.Equals(key.UserName, StringComparison.OrdinalIgnoreCase);
            }

            public override int GetHashCode()
            {
                return ModelId.GetHashCode() ^ StringComparer.OrdinalIgnoreCase.GetHashCode(UserName);
            }
        }

        /// <summary>
        /// Shared by reference, so setting LastSaveDate on an instance taken from the dictionary
        /// updates the cached entry.
        /// </summary>
        private sealed class ModelHashValue
        {
            public SemanticModel Model { get; set; }
            public DateTime? LastSaveDate { get; set; }
        }
    }

    /// <summary>
    /// Always hands back the administrator context, whatever the current request.
    /// </summary>
    internal sealed class UserContextProvider : IUserContextProvider
    {
        private readonly IServiceProvider _serviceProvider;

        public UserContextProvider(IServiceProvider serviceProvider)
        {
            if (serviceProvider == null)
                throw new ArgumentNullException("serviceProvider");
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Resolved from the service provider on each access, not at construction.
        /// </summary>
        private ISecurityProvider SecurityProvider => _serviceProvider.Get<ISecurityProvider>();

        public UserContext GetUserContext()
        {
            return SecurityProvider.GetAdminContext();
        }
    }
}
