/*
 * Represents one role's permitted operations on a document and serializes to JSON with the
 * operations written as enum names, leaving the property out when it holds the enum's default
 * value. FromJson reads an entry back from a JObject and accepts the operations either as a name
 * or as a number through ToEnum. Merge folds entries that share a role, ignoring case, into one
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace CaltaBex.Common {
    public struct AccessControlEntry {
        [JsonProperty("Role")]
        public readonly string Role;

        [JsonProperty("Operations", DefaultValueHandling = DefaultValueHandling.Ignore),
         JsonConverter(typeof(StringEnumConverter))]
        public readonly Operations Operations;
        
        public AccessControlEntry(string role, Operations operations) {
            Role = role;
            Operations = operations;
        }

        public static AccessControlEntry FromJson(JObject json) {
            var role = json.Value<string>("Role");
            // If the property is absent, Value returns null, and ToEnum then yields the enum's
            // default value.
            var operations = json.Value<object>("Operations").ToEnum<Operations>();
            return new AccessControlEntry(role, operations);
        }

        public override string ToString() {
            return string.Format("{0}:{1}", Role, Operations);
        }

		/// <summary>
		/// Aggregates the specified permission entries and joins multiple entries for the same
		/// role into a single entry.
		/// </summary>
		public static AccessControlEntry[] Merge(IEnumerable<AccessControlEntry> permissions) {
            // Each group is keyed by the first spelling seen and gets the bitwise OR of its
            // operations; for example, "Editors" with A and "editors" with B give one "Editors"
            // entry with A | B.
            return permissions
                .GroupBy(p => p.Role, p => p, StringComparer.InvariantCultureIgnoreCase)
                .Select(g => new AccessControlEntry(
                    g.Key, g.Aggregate(Operations.None, (acc, v) => acc | v.Operations)))
                .ToArray();
        }
    }
}
