/*
 * Keeps one multicast delegate per trigger kind. Each registration appends a handler to its chain.
 * Fire then runs every handler for the given kind in registration order. An exception from a
 * handler stops the later ones and propagates to the caller. The two ACL kinds expect their args
 * to be AclTriggerArgs.
 */
using System;
using Newtonsoft.Json.Linq;

namespace CaltaBex.Documents
{
	internal sealed class CollectionTriggers
	{
		private Action<TriggerArgs> _beforeInsert;
		private Action<TriggerArgs> _afterInsert;
		private Action<TriggerArgs> _beforeDelete;
		private Action<TriggerArgs> _afterDelete;
		private Action<TriggerArgs> _beforeUpdate;
		private Action<TriggerArgs> _afterUpdate;
		private Action<AclTriggerArgs> _beforeAclUpdate;
		private Action<AclTriggerArgs> _afterAclUpdate;

		/// <summary>
		/// Registers the same handler for three kinds, so it runs once per insert, update or
		/// delete.
		/// </summary>
		public void BeforeAnyChange(Action<TriggerArgs> trigger)
		{
			BeforeInsert(trigger);
			BeforeUpdate(trigger);
			BeforeDelete(trigger);
		}

		/// <summary>
		/// Registers the handler for the after-insert, after-update and after-delete kinds.
		/// </summary>
		public void AfterAnyUpdate(Action<TriggerArgs> trigger)
		{
			AfterInsert(trigger);
			AfterUpdate(trigger);
			AfterDelete(trigger);
		}

		public void BeforeInsert(Action<TriggerArgs> trigger)
		{
			if (trigger == null)
				throw new ArgumentNullException("trigger");
			// Appending the same handler twice makes it run twice per Fire.
			_beforeInsert += trigger;
		}

		public void AfterInsert(Action<TriggerArgs> trigger)
		{
			if (trigger == null)
				throw new ArgumentNullException("trigger");
			_afterInsert += trigger;
		}

		public void BeforeDelete(Action<TriggerArgs> trigger)
		{
			if (trigger == null)
				throw new ArgumentNullException("trigger");
			_beforeDelete += trigger;
		}

		public void AfterDelete(Action<TriggerArgs> trigger)
		{
			if (trigger == null)
				throw new ArgumentNullException("trigger");
			_afterDelete += trigger;
		}

		public void BeforeUpdate(Action<TriggerArgs> trigger)
		{
			if (trigger == null)
				throw new ArgumentNullException("trigger");
			_beforeUpdate += trigger;
		}

		public void AfterUpdate(Action<TriggerArgs> trigger)
		{
			if (trigger == null)
				throw new ArgumentNullException("trigger");
			_afterUpdate += trigger;
		}

		public void BeforeAclUpdate(Action<AclTriggerArgs> trigger)
		{
			if (trigger == null)
				throw new ArgumentNullException("trigger");
			_beforeAclUpdate += trigger;
		}

		public void AfterAclUpdate(Action<AclTriggerArgs> trigger)
		{
			if (trigger == null)
				throw new ArgumentNullException("trigger");
			_afterAclUpdate += trigger;
		}

		/// <summary>
		/// The null checks skip kinds with no handlers, and an unknown kind throws.
		/// </summary>
		public void Fire(TriggerKind kind, TriggerArgs args)
		{
			switch (kind)
			{
				case TriggerKind.BeforeInsert:
					if (_beforeInsert != null)
						_beforeInsert(args);
					break;
				case TriggerKind.AfterInsert:
					if (_afterInsert != null)
						_afterInsert(args);
					break;
				case TriggerKind.BeforeDelete:
					if (_beforeDelete != null)
						_beforeDelete(args);
					break;
				case TriggerKind.AfterDelete:
					if (_afterDelete != null)
						_afterDelete(args);
					break;
				case TriggerKind.BeforeUpdate:
					if (_beforeUpdate != null)
						_beforeUpdate(args);
					break;
				case TriggerKind.AfterUpdate:
					if (_afterUpdate != null)
						_afterUpdate(args);
					break;
				case TriggerKind.BeforeAclUpdate:
					// The cast throws InvalidCastException if the caller passed a plain
					// TriggerArgs for an ACL kind.
					if (_beforeAclUpdate != null)
						_beforeAclUpdate((AclTriggerArgs)args);
					break;
				case TriggerKind.AfterAclUpdate:
					if (_afterAclUpdate != null)
						_afterAclUpdate((AclTriggerArgs)args);
					break;
				default:
					throw new ArgumentOutOfRangeException("kind");
			}
		}
	}

	/// <summary>
	/// Carries the session plus the old and new envelopes and statuses to handlers. For an insert
	/// or a delete, one of the envelopes may be absent, depending on the caller.
	/// </summary>
	public class TriggerArgs
	{
		internal TriggerArgs(Common.IDocumentSession session, Common.IDocumentEnvelope<JObject> old, Common.IDocumentEnvelope<JObject> @new,
			Common.DocumentStatus oldStatus, Common.DocumentStatus newStatus)
		{
			New = @new;
			Old = old;
			Session = session;
			OldStatus = oldStatus;
			NewStatus = newStatus;
		}

		public Common.IDocumentSession Session { get; private set; }
		public Common.IDocumentEnvelope<JObject> Old { get; private set; }
		public Common.IDocumentEnvelope<JObject> New { get; private set; }

		public Common.DocumentStatus OldStatus { get; private set; }
		public Common.DocumentStatus NewStatus { get; private set; }

		/// <summary>
		/// Fire leaves this untouched; it is assigned within the assembly.
		/// </summary>
		public TriggerKind Kind { get; internal set; }
	}
}
