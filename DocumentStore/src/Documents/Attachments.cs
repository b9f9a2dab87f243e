/*
 * Stores attachment content as rows of the attachments table: Add inserts a row, writes the
 * content into its data column through a stream and returns the generated id, and Remove deletes a
 * row found through the id index. PendingAttachment adds a row at once and deletes it again on
 * Dispose unless Commit was called first.
 */
using System;
using System.IO;
using CaltaBex.Esent;

namespace CaltaBex.Documents
{
    internal class Attachments
    {
        readonly IConnection _connection;

        internal class PendingAttachment : IDisposable
        {
            public int? AttachmentId { get; private set; }

            bool _committed;

            readonly Attachments _attachments;
            public PendingAttachment(Attachments attachments, Action<Stream> writeContent)
            {
                if (attachments == null) throw new ArgumentNullException("attachments");
                _attachments = attachments;

                // The row is written here, before Commit; a null writeContent adds nothing and
                // leaves AttachmentId null, so Dispose has nothing to remove.
                AttachmentId = attachments.Add(writeContent);
            }

            public void Commit()
            {
                _committed = true;
            }

            public void Dispose()
            {
                if (!_committed && AttachmentId != null)
                    _attachments.Remove(AttachmentId.Value);
            }
        }

        public Attachments(IConnection connection)
        {
            _connection = connection;
        }

        public PendingAttachment AddPending(Action<Stream> writeContent)
        {
            return new PendingAttachment(this, writeContent);
        }

        public PendingAttachment AddPending(byte[] data)
        {
            return data == null ?
                new PendingAttachment(this, null) :
                new PendingAttachment(this, s => s.Write(data, 0, data.Length));
        }

        public int? Add(Action<Stream> writeContent)
        {
            if (writeContent == null) return null;

            using (var cur = _connection.OpenForUpdate<AttachmentRecord>(AttachmentRecord.TableName))
            {
                // The id column is autoincrement, so the value read from Current after moving to
                // the new row is the generated id rather than the 0 passed in.
                var newDoc = cur.Insert(new AttachmentRecord(0));
                cur.Goto(newDoc);
                using (var stream = cur.OpenStream("data"))
                    writeContent(stream);
                return cur.Current.Id;
            }
        }

        public void Remove(int[] attachments)
        {
            foreach (var id in attachments) Remove(id);
        }

        public void Remove(int id)
        {
            using (var openCursor = _connection.Open<AttachmentRecord>())
            using (var findCursor = openCursor.FilterEquals(AttachmentRecord.IdIndexName, id))
            using (var cur = _connection.OpenForUpdate<AttachmentRecord>(AttachmentRecord.TableName))
            {
                // An id with no row deletes nothing and raises no error.
                if (findCursor.MoveNext())
                    cur.DeleteWhereCurrentOf(findCursor);
            }
        }
    }
}
