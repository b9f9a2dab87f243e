/*
 * Stores binary attachments in an ESENT table whose rows are mapped through Esent attributes. Add
 * inserts a row and then streams the content into its tagged data column. PendingAttachment
 * inserts at once and deletes that row again on Dispose unless Commit was called first. This gives
 * callers a using block that rolls back on failure. The helpers turn an optional id into an
 * attachment id array.
 */
using System;
using System.IO;
using CaltaBex.Esent;

namespace CaltaBex.Documents
{
	[Esent.MapTable(TableName)]
	internal sealed class AttachmentRecord
	{
		public const string TableName = "attachments";
		public const string IdIndexName = "ixid";

		[Esent.Column.Int("id")]
		public int Id { get; set; }
		[Esent.Column.Int("status")]
		public AttachmentStatus Status { get; set; }
		[Esent.Column.Datetime("expirationTime")]
		public DateTime ExpirationTime { get; set; }
		[Esent.Column.Binary("data")]
		private Stream Data { get; set; }

		[Esent.MapCtor("id, status, expirationTime")]
		public AttachmentRecord(int id, int status = 0, DateTime expirationTime = default(DateTime))
		{
			Id = id;
			Status = (AttachmentStatus)status;
			ExpirationTime = expirationTime;
		}

		/// <summary>
		/// Columns and the index are only created when the table is new, so changes here do not
		/// reach an existing table.
		/// </summary>
		public static void CreateTable(Esent.IConnection con)
		{
			using (var tableSchema = con.OpenSchema(TableName))
			{
				if (!tableSchema.IsNew)
					return;

				// The autoincrement column assigns the real id, so the 0 passed to the constructor
				// in Add is a placeholder.
				tableSchema.CreateColumn(new Esent.ColumnDefinition("id", Esent.ColumnType.Int32) { IsNotNull = true, IsAutoincrement = true });
				tableSchema.CreateColumn(new Esent.ColumnDefinition("data", Esent.ColumnType.Binary) { IsTagged = true });
				tableSchema.CreateColumn(new Esent.ColumnDefinition("status", Esent.ColumnType.Int32));
				tableSchema.CreateColumn(new Esent.ColumnDefinition("expirationTime", Esent.ColumnType.DateTime));
				tableSchema.CreateIndex(new Esent.IndexDefinition(IdIndexName, "id") { IsUnique = true });
			}
		}
	}

	internal class Attachments
	{
		private readonly Esent.IConnection _connection;

		public Attachments(Esent.IConnection connection)
		{
			_connection = connection;
		}

		public PendingAttachment AddPending(Action<Stream> writeContent)
		{
			return new PendingAttachment(this, writeContent);
		}

		public PendingAttachment AddPending(byte[] data)
		{
			if (data == null)
				return new PendingAttachment(this, null);
			return new PendingAttachment(this, s => s.Write(data, 0, data.Length));
		}

		public int? Add(Action<Stream> writeContent)
		{
			// A null writer adds no row and returns null, which PendingAttachment and the helpers
			// treat as "no attachment".
			if (writeContent == null)
				return null;

			using (var updateCursor = _connection
				.OpenForUpdate<AttachmentRecord>(AttachmentRecord.TableName, new string[0]))
			{
				var bookmark = updateCursor.Insert(new AttachmentRecord(0));
				// Positions the cursor on the inserted row so the stream and Current refer to it;
				// the id is read back only after the content is written.
				updateCursor.Goto(bookmark);
				using (var writeSession = updateCursor.OpenStream("data"))
				{
					writeContent(writeSession);
				}
				return updateCursor.Current.Id;
			}
		}

		public void Remove(int[] attachments)
		{
			foreach(var id in attachments)
			{
				Remove(id);
			}
		}

		/// <summary>
		/// Finds the row through the unique id index and deletes at most one row; an id with no row
		/// is ignored.
		/// </summary>
		public void Remove(int id)
		{
			using (var cursor = _connection.Open<AttachmentRecord>())
			using (var indexRangeCursor = cursor.FilterEquals(AttachmentRecord.IdIndexName, id))
			using (var updateCursor = _connection.OpenForUpdate<AttachmentRecord>(AttachmentRecord.TableName, new string[0]))
			{
				if(indexRangeCursor.MoveNext())
					updateCursor.DeleteWhereCurrentOf(indexRangeCursor);
			}
		}

		internal class PendingAttachment : IDisposable
		{
			/// <summary>
			/// Stays false until Commit, which decides whether Dispose deletes the row.
			/// </summary>
			private bool _committed;
			private readonly Attachments _attachments;

			/// <summary>
			/// The row is inserted here, before Commit, so it exists even if the caller never
			/// commits.
			/// </summary>
			public PendingAttachment(Attachments attachments, Action<Stream> writeContent)
			{
				if (attachments == null)
					throw new ArgumentNullException("attachments");
				_attachments = attachments;
				AttachmentId = attachments.Add(writeContent);
			}

			public int? AttachmentId { get; private set; }

			public void Commit()
			{
				_committed = true;
			}

			public void Dispose()
			{
				if (!_committed)
				{
					if (AttachmentId.HasValue)
						_attachments.Remove(AttachmentId.Value);
				}
			}
		}
	}

	internal static class AttachmentListHelpers
	{
		/// <summary>
		/// A given id replaces the whole list with that single id. Otherwise the existing list is
		/// kept, and a null list becomes empty.
		/// </summary>
		public static int[] ReplaceAttachment(this int[] attachments, int? id)
		{
			return id.HasValue
				? new[] { id.Value }
				: attachments ?? new int[0];
		}

		public static int[] ToAttachmentList(this int? id)
		{
			return id.HasValue
				? new[] { id.Value }
				: new int[0];
		}
	}
}
