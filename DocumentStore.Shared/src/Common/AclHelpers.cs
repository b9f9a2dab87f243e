/*
 * Extension methods on IDocumentSession that read and replace a document's access control list,
 * either by collection name or through the collection for type T. Share reads the list and grants
 * Read to each given role, matching role names ignoring case, and writes the list back through
 * ReplaceAcl. The overloads without roles share with the "Everyone" role. Unshare drops the
 * "Everyone" entry and then writes the list back.
 */
using System;
using System.Collections.Generic;
using System.Runtime;
using System.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CaltaBex.Common {
    public static class AclHelpers {

        public static IEnumerable<AccessControlEntry> RetrieveAcl<T>(this IDocumentSession session, DocumentId id) {
            if (session == null)
                throw new ArgumentNullException("session");
            return session.GetCollection<T>().RetrieveAcl(id);
        }

        public static IEnumerable<AccessControlEntry> RetrieveAcl(this IDocumentSession session, string collection, DocumentId id) {
            if (session == null)
                throw new ArgumentNullException("session");
            return session.GetCollection(collection).RetrieveAcl(id);
        }

        public static void ReplaceAcl(this IDocumentSession session, string collection, DocumentId id, IEnumerable<AccessControlEntry> newAcl) {
            if (session == null)
                throw new ArgumentNullException("session");
            session.GetCollection(collection).ReplaceAcl(id, newAcl);
        }

        public static void ReplaceAcl<T>(this IDocumentSession session, DocumentId id, IEnumerable<AccessControlEntry> newAcl) {
            if (session == null)
                throw new ArgumentNullException("session");
            session.GetCollection<T>().ReplaceAcl(id, newAcl);
        }

        public static void Share(this IDocumentSession session, string collection, DocumentId id, params string[] roles) {
            // The entries are copied into a list so they can be added or replaced in place before
            // a single ReplaceAcl call.
            var acl = session.GetCollection(collection).RetrieveAcl(id).ToList();
            var dirty = false;
            foreach (var role in roles) {
                var index = acl.FindIndex(a => string.Equals(a.Role, role, StringComparison.OrdinalIgnoreCase));
                // A role with no entry gets a new entry holding only Read.
                if (index < 0) {
                    acl.Add(new AccessControlEntry(role, Operations.Read));
                    dirty = true;
                }
                else if ((acl[index].Operations & Operations.Read) != Operations.Read) {
                    acl[index] = new AccessControlEntry(role, acl[index].Operations | Operations.Read);
                    dirty = true;
                }
            }
            // When every role already had Read, nothing is written.
            if (dirty) 
                session.GetCollection(collection).ReplaceAcl(id, acl);
        }

        public static void Share(this IDocumentSession session, string collection, DocumentId id) {
            session.Share(collection, id, "Everyone");
        }

        public static void Share<T>(this IDocumentSession session, DocumentId id) {
            // The collection name comes from Conventions, so an attribute on T or the pluralised
            // type name decides which collection is used.
            session.Share(Conventions.GetCollectionName<T>(), id);
        }

        public static void Share<T>(this IDocumentSession session, DocumentId id, params string[] roles) {
            session.Share(Conventions.GetCollectionName<T>(), id, roles);
        }

        public static void Unshare(this IDocumentSession session, string collection, DocumentId id) {
            var acl = session.GetCollection(collection).RetrieveAcl(id).ToList();
            // Only the first entry whose role equals "Everyone", ignoring case, is removed; other
            // roles keep their access.
            var index = acl.FindIndex(a => string.Equals(a.Role, "Everyone", StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
                acl.RemoveAt(index);
            // The write happens even when no "Everyone" entry was found.
            session.GetCollection(collection).ReplaceAcl(id, acl);
        }

        public static void Unshare<T>(this IDocumentSession session, DocumentId id) {
            session.Unshare(Conventions.GetCollectionName<T>(), id);
        }
    }

}
