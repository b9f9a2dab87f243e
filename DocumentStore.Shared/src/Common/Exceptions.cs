using System;

namespace CaltaBex.Common {

    public class CaltaBexException : Exception {
        public CaltaBexException() { }
        public CaltaBexException(string message) : base(message) { }
        public CaltaBexException(string message, Exception inner) : base(message, inner) { }
    }

    public class DocumentNotFoundException : CaltaBexException {
        public DocumentNotFoundException(string message) : base(message) { }
        public DocumentNotFoundException(string collection, DocumentId id)
            : base(string.Format("Document '{1}' was not found in collection '{0}'.", collection, id)) { }
    }

    public class AccessDeniedException : CaltaBexException {
        public AccessDeniedException() : base("Access denied.") { }
        public AccessDeniedException(string message) : base(message) { }
    }

    /// <summary>
    /// An error whose message is meant for the user as it is.
    /// </summary>
    public class InformationException : CaltaBexException {
        public InformationException(string message) : base(message) { }
    }

    /// <summary>
    /// Another session changed the same record at the same time.
    /// </summary>
    public class ConcurrencyException : CaltaBexException {
        public ConcurrencyException(string message, Exception inner) : base(message, inner) { }
    }
}
