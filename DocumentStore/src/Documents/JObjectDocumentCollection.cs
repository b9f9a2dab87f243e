/*
 * Presents a collection of any typed document as a collection of JSON objects by delegating every
 * member to the wrapped collection. Reads go from T to JObject, either through JObject.FromObject
 * or through the envelope's AsUntyped conversion. Writes go the other way, deserializing the
 * incoming JObject into T with ToObject before the inner collection sees it. Selectors, ids, ACLs
 * and status changes pass through unchanged, so permission checks, triggers and storage all stay
 * with the wrapped collection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Newtonsoft.Json.Linq;
using CaltaBex.Common;

namespace CaltaBex.Documents {
    static class JObjectDocumentCollection {
        /// <summary>
        /// The wrapper holds only a reference to the given collection, so changes made through
        /// either one are visible in the other.
        /// </summary>
        public static IDocumentCollection<JObject> Wrap<T>(IDocumentCollection<T> collection) {
            return new JObjectDocumentCollectionImpl<T>(collection);
        }

        sealed class JObjectDocumentCollectionImpl<T> : IDocumentCollection<JObject> {
            readonly IDocumentCollection<T> _inner;

            public JObjectDocumentCollectionImpl(IDocumentCollection<T> inner) {
                this._inner = inner;
            }

            public string Name { get { return _inner.Name; } }
            public int Count { get { return _inner.Count; } }

            public JObject this[DocumentId id] {
                get { return JObject.FromObject(_inner[id]); }
            }

            public IDocumentEnvelope<JObject> Get(DocumentId id, int? version = null) {
                return _inner.Get(id, version).AsUntyped();
            }

            public Stream OpenContentRead(IDocumentEnvelope<JObject> doc) {
                // The JObject envelope is converted back into one typed for T, because the inner
                // collection only accepts its own envelope type.
                return this._inner.OpenContentRead(doc.AsUntyped<JObject, T>());
            }

            public IEnumerable<IDocumentEnvelope<JObject>> GetRevisions(DocumentId id) {
                return _inner.GetRevisions(id).Select(DocumentEnvelope.AsUntyped<T>);
            }

            public IEnumerable<IDocumentEnvelope<JObject>> Scan() {
                return _inner.Scan().Select(DocumentEnvelope.AsUntyped<T>);
            }

            public DocumentId Add(JObject document, Action<Stream> writeContent, string comment, DocumentStatus status) {
                // Newtonsoft's default deserialization ignores JSON properties that T does not
                // declare, so those values never reach the inner collection.
                var obj = document.ToObject<T>();
                return this._inner.Add(obj, writeContent, comment, status);
            }

            public void Update(DocumentId id, JObject document, Action<Stream> writeContent, string comment, bool newVersion) {
                var obj = document.ToObject<T>();
                this._inner.Update(id, obj, writeContent, comment, newVersion);
            }

            public void Remove(DocumentId id) {
                this._inner.Remove(id);
            }

            /// <summary>
            /// The JObject selector is handed over as is, so matching and counting are done
            /// entirely by the inner collection.
            /// </summary>
            public int Remove(JObject selector) {
                return this._inner.Remove(selector);
            }

            public IDocumentEnvelope<JObject>[] Find(JObject selector = null) {
                // The result is materialized into an array, so every envelope is converted once,
                // at call time.
                return this._inner.Find(selector).Select(envelope => envelope.AsUntyped()).ToArray();
            }

            public IEnumerable<AccessControlEntry> RetrieveAcl(DocumentId id) {
                return this._inner.RetrieveAcl(id);
            }
         
            public void ReplaceAcl(DocumentId id, IEnumerable<AccessControlEntry> newAcl) {
                this._inner.ReplaceAcl(id, newAcl);
            }

            public void ChangeStatus(DocumentId id, DocumentStatus status) {
                this._inner.ChangeStatus(id, status);
            }
        }
    }
}
