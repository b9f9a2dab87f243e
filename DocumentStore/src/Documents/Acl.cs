/*
 * Packs a role id and an operations mask into one Int32, with the role in the low 24 bits and the
 * operations in the high 8 bits. Acl works on arrays of these packed values: it merges entries per
 * role, splits them into one entry per operation flag, and checks a document's entries against a
 * user's roles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaltaBex.Common;

namespace CaltaBex.Documents
{
	internal struct AclEntryPacked : IEquatable<AclEntryPacked>
	{
		private readonly Int32 _value;

		public AclEntryPacked(int value) : this()
		{
			_value = value;
		}

		/// <summary>
		/// The role id is ORed in unmasked, so it is expected to fit in 24 bits. Example: role 5
		/// with an operations value of 3 gives 0x03000005.
		/// </summary>
		public static int Make(int roleId, Operations operations)
		{
			return roleId | (((int) operations & 0xFF) << 24);
		}

		public int Role { get { return _value & 0xFFFFFF; } }

		/// <summary>
		/// The shift is masked with 0xFF, so a negative packed value still yields an 8-bit mask.
		/// </summary>
		public Operations Operations { get { return (Operations)((_value >> 24) & 0xFF); } }

		public static explicit operator AclEntryPacked(int value) { return new AclEntryPacked(value); }

		public static implicit operator int(AclEntryPacked value) { return value._value; }

		public bool Equals(AclEntryPacked other)
		{
			return _value == other._value;
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			return obj is AclEntryPacked && Equals((AclEntryPacked)obj);
		}

		public override int GetHashCode()
		{
			return _value;
		}

		public override string ToString()
		{
			return string.Format("{0}:{1}", Role, Operations);
		}
	}

	internal static class Acl
	{
		/// <summary>
		/// Combines entries that share a role by ORing their masks, giving one entry per role in
		/// first-seen order.
		/// </summary>
		public static int[] Merge(int[] acl)
		{
			return acl
				.GroupBy(a => ((AclEntryPacked)a).Role, a => (AclEntryPacked)a)
				.Select(g => AclEntryPacked.Make(g.Key, g.Aggregate(Operations.None, (acc, v) => acc | v.Operations)))
				.ToArray();
		}

		public static int[] Split(int[] acl)
		{
			return acl
				.Select(a => new {key = a, val = (AclEntryPacked)a})
				.SelectMany(a => Split(a.val.Operations), (a, op) => AclEntryPacked.Make(a.val.Role, op))
				.ToArray();
		}

		/// <summary>
		/// Only these seven flags are emitted, in this fixed order, and any other bits are dropped.
		/// </summary>
		public static Operations[] Split(Operations operations)
		{
			var list = new List<Operations>();
			if ((operations & Operations.Get) != 0) list.Add(Operations.Get);
			if ((operations & Operations.Create) != 0) list.Add(Operations.Create);
			if ((operations & Operations.Update) != 0) list.Add(Operations.Update);
			if ((operations & Operations.Delete) != 0) list.Add(Operations.Delete);
			if ((operations & Operations.Query) != 0) list.Add(Operations.Query);
			if ((operations & Operations.Manage) != 0) list.Add(Operations.Manage);
			if ((operations & Operations.SetStatus) != 0) list.Add(Operations.SetStatus);
			return list.ToArray();
		}

		/// <summary>
		/// Returns true as soon as the masks of the matching entries share any bit with the
		/// request, so one requested operation is enough. An empty ACL or no matching role gives
		/// false.
		/// </summary>
		public static bool Check(DocumentRecord doc, int[] userRoles, Operations operations)
		{
			var matchingRoles = doc.Acl.Where(t => userRoles.Contains(((AclEntryPacked)t).Role));
			Operations acc = Operations.None;
			foreach (var docRole in matchingRoles)
			{
				acc |= ((AclEntryPacked)docRole).Operations;
				if ((acc & operations) != Operations.None)
					return true;
			}
			return false;
		}
	}
}
