/*
 * Wraps a typed document value with the bookkeeping read from the raw JSON it came from: id and
 * version from top-level fields, the caller's effective operations, and audit fields from a nested
 * metadata object. Every property except Attachments is set once in the constructor.
 */
namespace CaltaBex.Client
{
    using System;
    using Common;
    using Newtonsoft.Json.Linq;

    internal sealed class DocumentEnvelope<T> : IDocumentEnvelope<T>
    {
        public DocumentEnvelope(JObject obj, T value)
        {
            this.Value = value;
            this.Id = obj.Value<string>("_id");
            this.Version = obj.Value<int>("_version");
            // When the permissions field is absent or is not a plain value, the string "None" is
            // converted instead.
            this.EffectiveOps = ((obj["$effectivePermissions"] as JValue) ?? new JValue("None")).Value.ToEnum<Operations>();
            // A missing or non-object metadata field becomes an empty object, so the key lookups
            // below index it instead of a null reference.
            var metadata = obj["$metadata"] as JObject ?? new JObject();
            this.Created = metadata[Keys.Created].ToType<DateTime>();
            this.CreatedBy = metadata[Keys.CreatedBy].ToType<string>();
            this.Modified = metadata[Keys.Modified].ToType<DateTime>();
            this.ModifiedBy = metadata[Keys.ModifiedBy].ToType<string>();
            this.Comment = metadata[Keys.Comment].ToType<string>();
        }

        public DocumentId Id { get; private set; }
        public int Version { get; private set; }
        public DateTime Created { get; private set; }
        public String CreatedBy { get; private set; }
        public DateTime Modified { get; private set; }
        public String ModifiedBy { get; private set; }
        public String Comment { get; private set; }
        public Operations EffectiveOps { get; private set; }
        public T Value { get; private set; }

        public int[] Attachments { get; private set; }
        /// <summary>
        /// Property names looked up inside the metadata object.
        /// </summary>
        private static class Keys
        {
            public const string Modified = "Modified";
            public const string ModifiedBy = "ModifiedBy";
            public const string Created = "Created";
            public const string CreatedBy = "CreatedBy";
            public const string Comment = "Comment";
        }
    }
}
