/*
 * Declares the contracts of the store: an engine opens a session for a user, and a session hands
 * out collections, either typed or as JObject. A collection reads, writes, versions and secures
 * documents by DocumentId. A root session adds changes to the database as a whole, and an import
 * returns a mapper from exported ids to new ones. Reads return envelopes that carry the value
 * together with its version, authors, times and a set of operations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace CaltaBex.Common {

    public interface IDocumentEngine : IDisposable {
        IDocumentSession OpenSession(IUser user);
        /// <summary>
        /// The generic form returns the session as a chosen IDocumentSession type, such as
        /// IRootSession.
        /// </summary>
        T OpenSession<T>(IUser user) where T : IDocumentSession;
        string[] GetCollections();
        Type GetDocumentType(string collectionName);
    }

    public interface IDocumentSession : IDisposable {
        string[] GetCollections();
        IDocumentCollection<T> GetCollection<T>();
        IDocumentCollection<JObject> GetCollection(string name);
        void ApplyChanges();
        IUser GetCurrentUser();
        Type GetDocumentType(string collectionName);
        IDocumentSession Impersonate(IUser user);
        Stream OpenAttachmentRead(int id);
    }

    /// <summary>
    /// A session with the rights to change the database itself: collections, import and export.
    /// </summary>
    public interface IRootSession : IDocumentSession {
        IImportMapper Import(Stream input, ImportOptions options);
        void Export(Stream output, ExportOptions options);
        void CreateCollection(string name);
        void RenameCollection(string name, string newName);
        void DeleteCollection(string name);
        void UpdateCollection<T>(Action<UpdateEventArgs<T>> update);
        void SetDbVersion(int version);
        void ChangeOwner(string collection, DocumentId id, string ownerKey);
    }

    public interface IDocumentCollection<T> {
        string Name { get; }
        int Count { get; }
        T this[DocumentId id] { get; }
        IDocumentEnvelope<T> Get(DocumentId id, int? version = null);
        Stream OpenContentRead(IDocumentEnvelope<T> doc);
        IEnumerable<IDocumentEnvelope<T>> GetRevisions(DocumentId id);
        IEnumerable<IDocumentEnvelope<T>> Scan();
        /// <summary>
        /// Add takes the value and a callback that is handed a Stream for the document's content,
        /// and returns the id of the new document; status defaults to DocumentStatus.None.
        /// </summary>
        DocumentId Add(T document, Action<Stream> writeContent, string comment = null, DocumentStatus status = DocumentStatus.None);
        void Update(DocumentId id, T document, Action<Stream> writeContent, string comment, bool newVersion);
        void Remove(DocumentId id);
        int Remove(JObject selector);
        /// <summary>
        /// With no selector the argument is null; the Linq extensions pass the selector that
        /// FilterTranslator builds from a predicate.
        /// </summary>
        IDocumentEnvelope<T>[] Find(JObject selector = null);
        IEnumerable<AccessControlEntry> RetrieveAcl(DocumentId id);
        void ReplaceAcl(DocumentId id, IEnumerable<AccessControlEntry> newAcl);
        void ChangeStatus(DocumentId id, DocumentStatus status);
    }

    public interface IDocumentInfo {
        DocumentId Id { get; }
        int Version { get; }
        DateTime Created { get; }
        string CreatedBy { get; }
        DateTime Modified { get; }
        string ModifiedBy { get; }
        string Comment { get; }
        /// <summary>
        /// EffectiveOps is a set of Operations flags, such as Owner, which is read, create, update
        /// and delete together.
        /// </summary>
        Operations EffectiveOps { get; }
        int[] Attachments { get; }
    }

    public interface IDocumentEnvelope<T> : IDocumentInfo {
        T Value { get; }
    }

    public interface IUser {
        string Name { get; }
        string Key { get; }
        string Email { get; }
        string[] Roles { get; }
    }

    /// <summary>
    /// Tells which id an imported document got for the id it had in the export.
    /// </summary>
    public interface IImportMapper {
        DocumentId MapId(string id, string collection);
        string[] MappedIds(string collection);
    }
}
