/*
 * Builds read-only envelopes that wrap a document value with its record metadata. Create copies
 * fields from a stored record and takes the creation time and author from an optional first
 * record. AsUntyped re-wraps an existing envelope around a converted value, such as a JObject. The
 * bookmark survives re-wrapping only when the source envelope is this class's own implementation;
 * any other implementation yields Bookmark.Empty.
 */
using System;
using CaltaBex.Common;
using Newtonsoft.Json.Linq;
using CaltaBex.Esent;

namespace CaltaBex.Documents {
    /// <summary>
    /// Helper methods for document envelopes.
    /// </summary>
    internal static class DocumentEnvelope {
        /// <summary>
        /// Creates an untyped envelope from a typed envelope.
        /// </summary>
        /// <param name="envelope"></param>
        /// <param name="cvt">Value conversion. If null, the resulting value will be null.</param>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public static IDocumentEnvelope<TO> AsUntyped<T, TO>(this IDocumentEnvelope<T> envelope, Converter<T, TO> cvt) {
            return DocumentEnvelopeImpl<T>.Wrap(envelope, cvt);
        }

        public static IDocumentEnvelope<JObject> AsUntyped<T>(IDocumentEnvelope<T> envelope) {
            // Gives an untyped form whose value is the document serialized to a JObject; all
            // metadata and the bookmark carry over unchanged.
            return AsUntyped<T, JObject>(envelope, input => JObject.FromObject(input));
        }

        /// <summary>
        /// Creates a typed envelope out of a typed value.
        /// </summary>
        /// <param name="record"></param>
        /// <param name="value"></param>
        /// <param name="effectiveOps"></param>
        /// <param name="firstRecord"></param>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public static IDocumentEnvelope<T> Create<T>(DocumentRecord record, T value, Bookmark bookmark, Operations effectiveOps, DocumentRecord firstRecord = null) {
            return DocumentEnvelopeImpl<T>.Create(record, value, bookmark, effectiveOps, firstRecord);
        }

        /// <summary>
        /// An internal method which may only be used for the Bookmark property.
        /// </summary>
        /// <param name="e"></param>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public static Bookmark GetBookmark<T>(IDocumentEnvelope<T> e) {
            // Only envelopes built here carry a bookmark; an envelope from another
            // IDocumentEnvelope implementation returns Bookmark.Empty.
            var docEnvelope = e as DocumentEnvelopeImpl<T>;
            return docEnvelope == null ? Bookmark.Empty : docEnvelope.Bookmark;
        }

        /// <summary>
        /// The private constructor and private setters mean properties are set only from Create and
        /// Wrap.
        /// </summary>
        class DocumentEnvelopeImpl<T> : IDocumentEnvelope<T> {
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

            public Bookmark Bookmark { get; private set; }

            private DocumentEnvelopeImpl() {
            }

            public static IDocumentEnvelope<T> Create(DocumentRecord record, T value, Bookmark bookmark, Operations effectiveOps, DocumentRecord firstRecord) {
                // With firstRecord given, Created and CreatedBy come from it while the Modified
                // fields come from record, so a later version paired with the first reports the
                // original creator. A null Comment becomes empty and null Attachments an empty
                // array.
                return new DocumentEnvelopeImpl<T> {
                    Id = record.Id,
                    Version = record.Version,
                    Created = firstRecord == null ? record.Created : firstRecord.Created,
                    CreatedBy = firstRecord == null ? record.CreatedBy : firstRecord.CreatedBy,
                    Modified = record.Modified,
                    ModifiedBy = record.ModifiedBy,
                    Comment = record.Comment ?? String.Empty,
                    EffectiveOps = effectiveOps,
                    Attachments = record.Attachments ?? new int[0],
                    Value = value,
                    Bookmark = bookmark
                }; 
            }

            public static IDocumentEnvelope<TO> Wrap<TO>(IDocumentEnvelope<T> envelope, Converter<T, TO> cvt) {
                // The bookmark is read through GetBookmark, so wrapping a foreign envelope yields
                // Bookmark.Empty.
                Bookmark bk = GetBookmark(envelope);
                // A null converter leaves the value as default(TO), which is null for reference
                // types, while the metadata is still copied.
                var value = cvt == null ? default(TO) : cvt(envelope.Value);
                // The Attachments array is passed through by reference, so both envelopes share
                // it.
                return new DocumentEnvelopeImpl<TO> {
                    Id = envelope.Id,
                    Version = envelope.Version,
                    Created = envelope.Created,
                    CreatedBy = envelope.CreatedBy,
                    Modified = envelope.Modified,
                    ModifiedBy = envelope.ModifiedBy,
                    Comment = envelope.Comment ?? String.Empty,
                    EffectiveOps = envelope.EffectiveOps,
                    Attachments = envelope.Attachments,
                    Value = value,
                    Bookmark = bk
                };
            }
        }
    }
}
