/*
 * Event data for a document update: the id, the new value, its access control entries and the raw
 * content bytes, all settable after construction.
 */
using System;

namespace CaltaBex.Common {

    public class UpdateEventArgs<T> : EventArgs {
        public DocumentId Id { get; set; }
        public T Document { get; set; }
        public AccessControlEntry[] Acl { get; set; }
        public byte[] Data { get; set; }

        public UpdateEventArgs(DocumentId id, T document, AccessControlEntry[] acl, byte[] data) {
            Id = id;
            Document = document;
            Acl = acl;
            Data = data;
        }
    }

}
