/*
 * Carries what a trigger handler receives: the session, the document envelopes and statuses before
 * and after the change, and, for ACL updates, the old and new ACL entries.
 */
using Newtonsoft.Json.Linq;
using CaltaBex.Common;

namespace CaltaBex.Documents
{
    public class TriggerArgs
    {
        internal TriggerArgs(IDocumentSession session, IDocumentEnvelope<JObject> old, IDocumentEnvelope<JObject> @new, DocumentStatus oldStatus, DocumentStatus newStatus)
        {
            New = @new;
            Old = old;
            Session = session;
            OldStatus = oldStatus;
            NewStatus = newStatus;
        }

        public IDocumentSession Session { get; private set; }
        public IDocumentEnvelope<JObject> Old { get; private set; }
        public IDocumentEnvelope<JObject> New { get; private set; }
        public DocumentStatus OldStatus { get; private set; }
        public DocumentStatus NewStatus { get; private set; }
        /// <summary>
        /// Not set by the constructor; only internal code can assign it, and until then it holds
        /// the enum's default value.
        /// </summary>
        public TriggerKind Kind { get; internal set; }
    }

    public class AclTriggerArgs : TriggerArgs
    {
        internal AclTriggerArgs(IDocumentSession session, IDocumentEnvelope<JObject> old, IDocumentEnvelope<JObject> @new, DocumentStatus oldStatus, DocumentStatus newStatus, AccessControlEntry[] oldAcl, AccessControlEntry[] newAcl)
            : base(session, old, @new, oldStatus, newStatus)
        {
            // The arrays are stored as given, so handlers see the same instances the caller
            // passed.
            NewAcl = newAcl;
            OldAcl = oldAcl;
        }

        public AccessControlEntry[] OldAcl { get; private set; }
        public AccessControlEntry[] NewAcl { get; private set; }
    }
}
