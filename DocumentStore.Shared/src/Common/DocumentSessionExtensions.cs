/*
 * Convenience methods on IDocumentSession that resolve the collection for type T and forward to it
 * to read, insert, update and delete documents and to open their content. SysData reads a system
 * value from the SystemData collection, keyed by the SysValue's numeric value as text. DbVersion
 * parses the stored database version from that value.
 */
using System;
using System.IO;
using System.Globalization;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace CaltaBex.Common {
    public static class DocumentSessionExtensions {

        public static Stream GetContent<T>(this IDocumentSession session, IDocumentEnvelope<T> doc) {
            if (session == null)
                throw new ArgumentNullException("session");
            if (doc == null)
                throw new ArgumentNullException("doc");
            return session.GetCollection<T>().OpenContentRead(doc);
        }

        public static IDocumentEnvelope<T> Get<T>(this IDocumentSession session, DocumentId id, int? version = null) {
            if (session == null)
                throw new ArgumentNullException("session");
            return session.GetCollection<T>().Get(id, version);
        }

        public static T Load<T>(this IDocumentSession session, DocumentId id, int? version = null) {
            if (session == null)
                throw new ArgumentNullException("session");
            var envelope = session.Get<T>(id, version);
            // When Get returns null, Load gives default(T): null for reference types and zero
            // values for value types.
            return envelope != null ? envelope.Value : default(T);
        }

        public static DocumentId Insert<T>(this IDocumentSession session, T document, string comment = null) {
            if (session == null)
                throw new ArgumentNullException("session");
            // A null comment is passed through as is, unlike the Add overload's default of an
            // empty string.
            return DocumentCollectionExtensions.Add(session.GetCollection<T>(), document, comment, DocumentStatus.None);
        }

        public static void Update<T>(this IDocumentSession session, DocumentId id, T document, string comment = null, bool newVersion = false) {
            if (session == null)
                throw new ArgumentNullException("session");
            session.GetCollection<T>().Update(id, document, null, comment, newVersion);
        }

        public static void Update<T>(this IDocumentSession session, DocumentId id, T document, Action<Stream> writeContent, string comment = null, bool newVersion = false) {
            if (session == null)
                throw new ArgumentNullException("session");
            session.GetCollection<T>().Update(id, document, writeContent, comment, newVersion);
        }

        public static void Delete<T>(this IDocumentSession session, DocumentId id) {
            if (session == null)
                throw new ArgumentNullException("session");
            session.GetCollection<T>().Remove(id);
        }

        public static string SysData(this IDocumentSession session, SysValue key) {
            if (session == null)
                throw new ArgumentNullException("session");
            var col = session.GetCollection<SystemData>();
            // The id is the key's integer value as invariant text; for example, a SysValue of 3
            // looks up the document "3".
            var value = col[(DocumentId)((int)key).ToString(CultureInfo.InvariantCulture)];
            // When the indexer returns null for that id, the result is null.
            return value != null ? value.Value : null;
        }

        public static int? DbVersion(this IDocumentSession session) {
            var value = session.SysData(SysValue.DbVersion);
            // A missing value gives null, but stored text that is not an integer makes int.Parse
            // throw FormatException.
            return value != null ? (int?) int.Parse(value) : null;
        }
    }

}
