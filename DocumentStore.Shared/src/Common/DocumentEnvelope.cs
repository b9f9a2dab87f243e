/*
 * Converts document envelopes between a typed value and a JObject value, copying the id, version,
 * audit fields, comment, effective operations and attachments into a private envelope class. As
 * and AsUntyped return the input unchanged when the type already matches; otherwise the value goes
 * through Json.NET serialization. ToJObject builds on AsUntyped and writes the envelope's fields
 * into the JSON value itself under reserved keys. Wrap makes an envelope holding only a value,
 * with every other field at its default.
 */
using System;
using Newtonsoft.Json.Linq;

namespace CaltaBex.Common {
    public static class DocumentEnvelope {

        /// <summary>
        /// Converts the specified value document envelope into an equivalent
        /// document envelope with with a JSON representation of the original
        /// value object (lossless conversion).
        /// </summary>
        public static JObject ToJObject<T>(this IDocumentEnvelope<T> envelope) {
            if (envelope == null)
                throw new ArgumentNullException("envelope");

            // When T is JObject, AsUntyped returns the same envelope, so the keys below are
            // written into the caller's own value object.
            var json = envelope.AsUntyped();
            var doc = json.Value;

            doc["_id"] = JToken.FromObject(json.Id);
            doc["_version"] = JToken.FromObject(json.Version);
            // Attachments are not written into the JSON, although AsUntyped copies them onto the
            // envelope.
            doc["$metadata"] = JObject.FromObject(new {
                CreatedBy = json.CreatedBy, Created = json.Created, 
                Modified = json.Modified, ModifiedBy = json.ModifiedBy,
                Comment = json.Comment,
            });
            // The operations are stored as the enum's ToString text, not as a number.
            doc["$effectivePermissions"] = json.EffectiveOps.ToString();
            
            return doc;
        }

        /// <summary>
        /// Converts the specified JSON value document envelope into an equivalent
        /// document envelope with with a typed representation of the original
        /// value object. The resulting object may be a lossy but the converted
        /// document envelope.
        /// </summary>
        public static IDocumentEnvelope<T> As<T>(this IDocumentEnvelope<JObject> envelope) {
            if (envelope == null)
                throw new ArgumentNullException("envelope");

            if (typeof(T) == typeof(JObject))
                return (IDocumentEnvelope<T>)envelope;

            return new DocumentEnvelopeImpl<T> {
                Id = envelope.Id,
                Version = envelope.Version,
                Created = envelope.Created,
                CreatedBy = envelope.CreatedBy,
                Modified = envelope.Modified,
                ModifiedBy = envelope.ModifiedBy,
                Comment = envelope.Comment,
                EffectiveOps = envelope.EffectiveOps,
                Attachments = envelope.Attachments,
                Value = envelope.Value.ToObject<T>(),
            };
        }

        public static IDocumentEnvelope<JObject> AsUntyped<T>(this IDocumentEnvelope<T> envelope) {
            if (envelope == null)
                throw new ArgumentNullException("envelope");

            if (typeof(T) == typeof(JObject))
                return (IDocumentEnvelope<JObject>)envelope;

            return new DocumentEnvelopeImpl<JObject> {
                Id = envelope.Id,
                Version = envelope.Version,
                Created = envelope.Created,
                CreatedBy = envelope.CreatedBy,
                Modified = envelope.Modified,
                ModifiedBy = envelope.ModifiedBy,
                Comment = envelope.Comment,
                EffectiveOps = envelope.EffectiveOps,
                Attachments = envelope.Attachments,
                Value = JObject.FromObject(envelope.Value)
            };
        }

        public static IDocumentEnvelope<T> Wrap<T>(T value) {
            return new DocumentEnvelopeImpl<T> {
                Value = value,
            };
        }

        /// <summary>
        /// Mutable envelope built by As, AsUntyped and Wrap; it also implements IDocumentInfo.
        /// </summary>
        private sealed class DocumentEnvelopeImpl<T> : IDocumentEnvelope<T>, IDocumentInfo {
            public DocumentId Id { get; set; }
            public int Version { get; set; }
            public DateTime Created { get; set; }
            public string CreatedBy { get; set; }
            public DateTime Modified { get; set; }
            public string ModifiedBy { get; set; }
            public string Comment { get; set; }
            public Operations EffectiveOps { get; set; }
            public T Value { get; set; }
            public int[] Attachments { get; set; }
        }
    }

}
