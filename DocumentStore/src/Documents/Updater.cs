/*
 * Walks every record of T's collection in id and version order. Each record is decoded, and the
 * caller's delegate may change the document and the bytes of its first attachment; the record is
 * then written back through an update cursor moved to the bookmark of the row just read. New
 * attachment data is stored as a pending attachment, the record is pointed at it, and the pending
 * attachment is committed only after the update. attachmentMap records which old attachment was
 * replaced by which new one across the versions of one document. The old attachments are removed
 * when the id changes and once more at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CaltaBex.Common;
using CaltaBex.Esent;

namespace CaltaBex.Documents
{
    /// <summary>
    /// Applies an update to all documents in a specified collection
    /// e.g. To clean up invalid data in documents
    /// </summary>
    internal class Updater
    {
        private readonly DocumentSession _session;

        public Updater(DocumentSession session)
        {
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }
            _session = session;
        }

       
        /// <summary>
        /// Rewrites every stored record of T's collection through the delegate. Only
        /// CaltaBexException is caught per record; any other exception ends the whole run.
        /// </summary>
        public void Upgrade<T>(Action<UpdateEventArgs<T>> upgrade)
        {
            if (upgrade == null) throw new ArgumentNullException();

            var attachments = new Attachments(_session.Connection);
            var attachmentMap = new Dictionary<int, int>();

            string collection = Conventions.GetCollectionName<T>();
            // Covers ids from "" to "z"; because the version is sorted descending, int.MaxValue is
            // the low bound and int.MinValue the high bound.
            var query = ((Connection)_session.Connection).Query<DocumentRecord>(collection).Between(DocumentRecord.IdIndexName, new object[] { "", int.MaxValue }, new object[] { "z", int.MinValue });

            using (var updateCursor = _session.Connection.OpenForUpdate<DocumentRecord>(collection))
            {
                string prevDocId = null;
                foreach (var envelope in query.ToEnumerableEnvelopes())
                {
                    // Moves the update cursor onto the row just read so that Update writes to that
                    // row.
                    updateCursor.Goto(envelope.Bookmark);
                    var doc = envelope.Value;

                    // All versions of one id come one after another in this order, so a change of
                    // id means the previous document's replaced attachments can be removed.
                    if (prevDocId != doc.Id)
                    {
                        foreach (int id in attachmentMap.Keys)
                        {
                            attachments.Remove(id);
                        }
                        attachmentMap.Clear();
                        prevDocId = doc.Id;
                    }

                    try
                    {
                        var acl = AclHelpers.RetrieveAcl(_session, collection, doc.Id).ToArray();
                        // Holds the first attachment's bytes, or null when the record has none.
                        byte[] data = GetRecordData(doc);
                        T document = doc.Bson.FromBson<T>();
                        var updateEvent = new UpdateEventArgs<T>(doc.Id, document, acl, data);
                        upgrade(updateEvent);
                        // A null document keeps the existing bson.
                        if (updateEvent.Document != null)
                        {
                            doc.Bson = updateEvent.Document.ToBson();
                        }

                        // This compares references, so the delegate must assign a different array
                        // for the attachment to be rewritten; editing the array in place is not
                        // detected.
                        if (data == updateEvent.Data)
                        {
                            //attachment data unchanged by the upgrade - just update the record
                            updateCursor.Update(doc);
                        }
                        else
                        {
                            UpdateWithAttachment(attachments, doc, attachmentMap, updateCursor, updateEvent.Data);
                        }
                    }
                    catch (CaltaBexException e)
                    {
                        Trace.TraceWarning("Upgrade failed on document {0}/{1} with error {2}", collection, doc.Id, e);
                    }
                }
            }

            //cleanup of attachments 
            foreach (int id in attachmentMap.Keys)
            {
                attachments.Remove(id);
            }
        }

        private static void UpdateWithAttachment(Attachments attachments, DocumentRecord record, Dictionary<int, int> attachmentMap, IUpdateCursor<DocumentRecord> updateCursor, byte[] updatedData)
        {
            using (var pending = attachments.AddPending(updatedData))
            {
                int[] oldAttachments = record.Attachments;
                record.Attachments = AttachmentListHelpers.ReplaceAttachment(record.Attachments, pending.AttachmentId);
                if (oldAttachments != null && oldAttachments.Length > 0)
                {
                    // Only the first attachment is considered. For example, if versions 3 and 2
                    // both point at attachment 7 and version 3 gets new attachment 12, the map
                    // stores 7 to 12, and version 2 is then set to [12].
                    int oldId = oldAttachments[0];
                    int newId;
                    if (attachmentMap.TryGetValue(oldId, out newId))
                    {
                        //old attachment is replaced with new attachment set by a previous upgrade - override
                        record.Attachments = new[] { newId };
                    }
                    else
                    {
                        if (pending.AttachmentId.HasValue)
                        {
                            // The mapping is recorded only when the pending attachment received an
                            // id.
                            attachmentMap.Add(oldId, pending.AttachmentId.Value);
                        }
                    }
                }

                updateCursor.Update(record);

                // This is reached only if Update succeeded.
                pending.Commit();
            }
        }

        private byte[] GetRecordData(DocumentRecord record)
        {
            if (record.Attachments != null && record.Attachments.Length > 0)
            {
                using (Stream stream = _session.OpenAttachmentRead(record.Attachments[0]))
                {
                    return stream.ToByteArray();
                }
            }

            return null;
        }
    }
}
