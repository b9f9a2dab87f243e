/*
 * Adapts a typed document collection so callers can work with it as JSON objects. Wrap returns an
 * adapter that holds the typed collection. Reads turn outgoing documents and envelopes into
 * JObject, and writes turn incoming JObjects into T with ToObject before passing them on. Calls
 * that carry no document body, such as name, count, removal by id, ACL and status, are forwarded
 * unchanged, so the adapter keeps no state besides the inner collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using CaltaBex.Common;
using System.IO;

namespace CaltaBex.Documents
{
    static class JObjectDocumentCollection
    {
        public static IDocumentCollection<JObject> Wrap<T>(IDocumentCollection<T> collection)
        {
            return new JObjectDocumentCollectionImpl<T>(collection);
        }

        sealed class JObjectDocumentCollectionImpl<T> : IDocumentCollection<JObject>
        {
            readonly IDocumentCollection<T> _inner;

            public JObjectDocumentCollectionImpl(IDocumentCollection<T> inner)
            {
                _inner = inner;
            }

            public string Name
            {
                get { return _inner.Name; }
            }

            public int Count
            {
                get { return _inner.Count; }
            }

            public JObject this[DocumentId id]
            {
                // JObject.FromObject serializes the typed document on every access, so each read
                // yields a new JObject and edits to it never reach the inner collection.
                get { return JObject.FromObject(_inner[id]); }
            }

            public IDocumentEnvelope<JObject> Get(DocumentId id, int? version = null)
            {
                var envelope = _inner.Get(id, version);
                return envelope.AsUntyped();
            }

            public Stream OpenContentRead(IDocumentEnvelope<JObject> doc)
            {
                // The JObject envelope is turned back into an envelope of T before the inner
                // collection opens its content stream.
                return _inner.OpenContentRead(doc.AsUntyped<JObject, T>(null));
            }

            public IEnumerable<IDocumentEnvelope<JObject>> GetRevisions(DocumentId id)
            {
                // Select maps lazily, so each revision is converted only as the caller enumerates
                // the sequence.
                return _inner.GetRevisions(id).Select(DocumentEnvelope.AsUntyped);
            }

            public IEnumerable<IDocumentEnvelope<JObject>> Scan()
            {
                return _inner.Scan().Select(DocumentEnvelope.AsUntyped);
            }

            public DocumentId Add(JObject document, Action<Stream> writeContent, string comment, DocumentStatus status)
            {
                // JSON that cannot be bound to T fails here, before the inner collection is
                // touched.
                var typedDocument = document.ToObject<T>();
                return _inner.Add(typedDocument, writeContent, comment, status);
            }

            public void Update(DocumentId id, JObject document, Action<Stream> writeContent, string comment, bool newVersion)
            {
                var typedDocument = document.ToObject<T>();
                _inner.Update(id, typedDocument, writeContent, comment, newVersion);
            }

            public void Remove(DocumentId id)
            {
                _inner.Remove(id);
            }

            public int Remove(JObject selector)
            {
                // The selector is passed through as a JObject, with no conversion to T.
                return _inner.Remove(selector);
            }

            public IDocumentEnvelope<JObject>[] Find(JObject selector = null)
            {
                // Unlike Scan and GetRevisions, Find converts every envelope at once into an
                // array.
                return _inner.Find(selector)
                    .Select(envelope => envelope.AsUntyped())
                    .ToArray();
            }

            public IEnumerable<AccessControlEntry> RetrieveAcl(DocumentId id)
            {
                return _inner.RetrieveAcl(id);
            }

            public void ReplaceAcl(DocumentId id, IEnumerable<AccessControlEntry> newAcl)
            {
                _inner.ReplaceAcl(id, newAcl);
            }

            public void ChangeStatus(DocumentId id, DocumentStatus status)
            {
                _inner.ChangeStatus(id, status);
            }
        }
    }
}
