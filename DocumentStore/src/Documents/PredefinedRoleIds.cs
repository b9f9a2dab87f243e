/*
 * Holds fixed ids for three built-in roles and checks, ignoring case, whether a name is one of
 * theirs, so IsReserved("everyone") is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CaltaBex.Documents
{
    static class PredefinedRoleIds
    {
        public const int Administrator = 1;
        public const int Everyone = 2;
        public const int Anonymous = 3;

        public static bool IsReserved(string name)
        {
            return Reserved.Contains(name);
        }

        static readonly HashSet<string> Reserved = new HashSet<string>(
            new[] { "Administrator", "Everyone", "Anonymous" }, 
            StringComparer.OrdinalIgnoreCase);
    }
}
