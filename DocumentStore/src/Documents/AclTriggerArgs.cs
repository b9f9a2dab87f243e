/*
 * Trigger arguments that carry, beside the session, old and new envelopes and statuses passed to
 * the base, the access control entries from before and after a change.
 */
using CaltaBex.Common;
using Newtonsoft.Json.Linq;

namespace CaltaBex.Documents
{
    public class AclTriggerArgs : TriggerArgs
    {
        /// <summary>
        /// Internal, so only code in this assembly creates these.
        /// </summary>
        internal AclTriggerArgs(IDocumentSession session,
                                IDocumentEnvelope<JObject> old,
                                IDocumentEnvelope<JObject> @new,
                                DocumentStatus oldStatus, DocumentStatus newStatus, AccessControlEntry[] oldAcl, AccessControlEntry[] newAcl)
            : base(session, old, @new, oldStatus, newStatus)
        {
            NewAcl = newAcl;
            OldAcl = oldAcl;
        }

        public AccessControlEntry[] OldAcl { get; private set; }

        public AccessControlEntry[] NewAcl { get; private set; }
    }
}
