/*
 * Packs an ACL entry into one int, with the low 24 bits holding a role id and the high 8 bits an
 * operations bit set. Merge folds each role's entries into one, Split gives each set operation its
 * own entry, and Check tests a document's packed ACL against a user's roles.
 */
using System.Collections.Generic;
using System.Linq;
using CaltaBex.Common;

namespace CaltaBex.Documents
{
    internal struct AclEntryPacked : System.IEquatable<AclEntryPacked>
    {
        readonly int _value;



        public AclEntryPacked(int value)
        {
            _value = value;
        }

        public static int Make(int roleId, Operations operations)
        {
            // For example, role 5 with an operations value of 3 gives 0x03000005; operation bits
            // above 0xFF are cut to their low 8 bits.
            return roleId | (((int)operations & 0xFF) << 24);
        }

        public int Role
        {
            get
            {
                return _value & 0xFFFFFF;
            }
        }

        public Operations Operations
        {
            get
            {
                // The mask after the shift removes the sign bits that an arithmetic right shift
                // copies in when the top bit is set.
                return (Operations)((_value >> 24) & 0xFF);
            }
        }

        public static explicit operator AclEntryPacked(int value)
        {
            return new AclEntryPacked(value);
        }

        public static implicit operator int(AclEntryPacked value)
        {
            return value._value;
        }

        public bool Equals(AclEntryPacked other) { return _value == other._value; }
        public override bool Equals(object obj)
        {
            if (object.ReferenceEquals(null, obj)) return false;
            return obj is AclEntryPacked && Equals((AclEntryPacked)obj);
        }
        public override int GetHashCode() { return _value; }
        public override string ToString() { return string.Format("{0}:{1}", Role, Operations); }
    }

    internal static class Acl
    {
        public static int[] Merge(int[] acl)
        {
            // Entries are grouped by role in order of first appearance and their operations are
            // ORed, so 5:Read and 5:Write become one entry for role 5 with Read and Write.
            return acl
                .GroupBy(a => ((AclEntryPacked)a).Role, a => (AclEntryPacked)a)
                .Select(g => AclEntryPacked.Make(g.Key, g.Aggregate(Operations.None, (acc, v) => acc | v.Operations)))
                .ToArray();
        }
        public static int[] Split(int[] acl)
        {
            return acl
                .Select(a => new { a, val = (AclEntryPacked)a })
                .SelectMany(a => Split(a.val.Operations), (a, op) => AclEntryPacked.Make(a.val.Role, op))
                .ToArray();
        }
        public static Operations[] Split(Operations operations)
        {
            // Only these five flags are kept, in this order; any other bits are dropped, and an
            // entry with none of them vanishes from Split(int[]).
            var ops = new List<Operations>();
            if ((operations & Operations.Read) != 0) ops.Add(Operations.Read);
            if ((operations & Operations.Write) != 0) ops.Add(Operations.Write);
            if ((operations & Operations.CreateNew) != 0) ops.Add(Operations.CreateNew);
            if ((operations & Operations.SetStatus) != 0) ops.Add(Operations.SetStatus);
            if ((operations & Operations.SetAcl) != 0) ops.Add(Operations.SetAcl);
            return ops.ToArray();
        }
        public static bool Check(DocumentRecord doc, int[] userRoles, Operations operations)
        {
            var a = doc.Acl.Where(t => userRoles.Contains(((AclEntryPacked)t).Role));
            Operations counter = Operations.None;
            foreach (var i in a)
            {
                counter |= ((AclEntryPacked)i).Operations;
                // Returns true at the first entry of one of the user's roles that grants any
                // requested operation, not only when all are granted; a None request, an empty ACL
                // or no shared role gives false.
                if ((counter & operations) != 0) return true;
            }

            return false;
        }
    }
}
