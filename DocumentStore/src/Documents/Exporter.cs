/*
 * Writes the session's collections to a stream as one JSON document, covering every stored
 * revision of every document, optionally with ACL entries and attachment content. Without zipping,
 * content is embedded in each revision as bytes. With zipping, the JSON goes into a data.json
 * entry while WriteZipReference records each attachment's path and id in _attachmentsTable, and
 * ExportContentToZip then copies those attachments into their own entries. Export handlers
 * registered on the engine can swap a document before it is serialized and an attachment stream
 * before it is zipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CaltaBex.Common;
using CaltaBex.Esent;

namespace CaltaBex.Documents
{
    internal class Exporter
    {
        private readonly DocumentSession _session;
        /// <summary>
        /// Filled while data.json is written and read afterwards by ExportContentToZip.
        /// </summary>
        private readonly List<Tuple<string /*file path in the zip*/, int /* attachment id */>> _attachmentsTable = new List<Tuple<string, int>>();

        /// <summary>
        /// Chooses how an attachment is written: as embedded bytes or as a zip reference.
        /// </summary>
        private delegate void WriteContentAction(IDocumentEnvelope<JObject> doc, Stream content, IDocumentCollection<JObject> collection);

        public Exporter(DocumentSession session)
        {
            if (session == null)
                throw new ArgumentNullException("session");

            _session = session;
        }

        public void Export(Stream output, ExportOptions options)
        {
            if (options == null)
                options = new ExportOptions();

            if (options.Zip)
            {
                // Seekable output receives the archive directly; otherwise the archive is built in
                // a temporary stream and copied over from its start.
                if (output.CanSeek)
                {
                    ExportToZip(output, options);
                }
                else
                {
                    Stream tempZip;
                    using (TempStreamHelper.OpenTempStream(out tempZip))
                    {
                        ExportToZip(tempZip, options);

                        tempZip.Seek(0, SeekOrigin.Begin);
                        tempZip.CopyTo(output);
                    }
                }
            }
            else
            {
                ExportInternal(output, options, WriteContentEmbedded);
            }
        }

        private void ExportToZip(Stream output, ExportOptions options)
        {
            using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
            {
                var dataEntry = zip.CreateEntry("data.json");
                using (Stream entryContentStream = dataEntry.Open())
                {
                    // data.json must be written and closed first, because writing it is what fills
                    // _attachmentsTable, which ExportContentToZip then reads.
                    ExportInternal(entryContentStream, options, WriteZipReference);
                }

                if (options.IncludeContent)
                    ExportContentToZip(zip);
            }
        }

        private void ExportInternal(Stream output, ExportOptions options, WriteContentAction writeContent)
        {
            // CloseOutput false leaves the target stream open for the zip entry or the caller; the
            // Flush at the end pushes the buffered text into it.
            using (var writer = new JsonTextWriter(new StreamWriter(output)) { CloseOutput = false })
            {
                // Output shape: {"content": {"docs": [revision, revision, ...], ...}}, with one
                // array per collection.
                writer.WriteStartObject();
                writer.WritePropertyName("content");
                writer.WriteStartObject();

                var serializer = JsonSerializer.CreateDefault();

                foreach (var collection in EnumerateCollections(options.Include, options.Exclude))
                {
                    var collectionName = collection.Name;
                    writer.WritePropertyName(collectionName, true);
                    writer.WriteStartArray();
                    VisitDocuments(collection, docInfo =>
                    {
                        // Only revisions that carry attachments, and only when content is
                        // requested, fire BeforeExportToJson; a handler may replace the document
                        // through args.Document before its content is written.
                        if (options.IncludeContent && docInfo.Attachments != null && docInfo.Attachments.Length > 0)
                        {
                            using (Stream contentStream = collection.OpenContentRead(docInfo))
                            {
                                var args = new ExportHandlerArgs(docInfo, collection.Name);
                                _session.Engine.FireExport(ExportHandlerKind.BeforeExportToJson, args);
                                docInfo = args.Document;
                                writeContent(docInfo, contentStream, collection);
                            }
                        }

                        IEnumerable<AccessControlEntry> aces = null;
                        if (options.IncludeAcl)
                        {
                            // The "$roles" collection always exports an empty permission list; for
                            // other documents the ACL is read by document id.
                            if (collectionName == "$roles")
                            {
                                aces = Enumerable.Empty<AccessControlEntry>();
                            }
                            else
                            {
                                aces = AclHelpers.RetrieveAcl(_session, collectionName, ((IDocumentInfo)docInfo).Id);
                            }
                        }

                        // Serializes an anonymous object, so the JSON property names are the
                        // member names shown; Permissions stays null when IncludeAcl is off.
                        serializer.Serialize(writer, new
                        {
                            Id = docInfo.Id,
                            Version = docInfo.Version,
                            Comment = docInfo.Comment,
                            Created = docInfo.Created,
                            CreatedBy = docInfo.CreatedBy,
                            Modified = docInfo.Modified,
                            ModifiedBy = docInfo.ModifiedBy,
                            Permissions = aces,
                            Value = docInfo.Value
                        });
                    });

                    writer.WriteEndArray();
                }

                writer.WriteEndObject();
                writer.WriteEndObject();
                writer.Flush();
            }
        }

        private IEnumerable<IDocumentCollection<JObject>> EnumerateCollections(HashSet<string> includeSet, HashSet<string> excludeSet)
        {
            // A null set means no filter, a name found in both sets is excluded, and "$sysdata" is
            // always left out; each collection is opened only as the result is enumerated.
            return _session.GetCollections()
                .Where(name =>
                    (includeSet == null || includeSet.Contains(name)) &&
                    (excludeSet == null || !excludeSet.Contains(name)) &&
                     name != "$sysdata")
                .Select(name => _session.GetCollection(name));
        }

        private void VisitDocuments(IDocumentCollection<JObject> collection, Action<IDocumentEnvelope<JObject>> action)
        {
            // Every revision that GetRevisions returns for each scanned id is visited, not only
            // the latest one.
            var ids = collection.Scan().Select(x => x.Id);
            foreach (var id in ids)
            {
                var versions = collection.GetRevisions(id);
                foreach (var version in versions)
                {
                    action(version);
                }
            }
        }

        private static void WriteContentEmbedded(IDocumentEnvelope<JObject> doc, Stream content, IDocumentCollection<JObject> collection)
        {
            // Reads the whole attachment into memory; Json.NET writes the byte array as a base64
            // string under "$data".
            doc.Value["$data"] = content.ToByteArray();
        }

        private void WriteZipReference(IDocumentEnvelope<JObject> doc, Stream content, IDocumentCollection<JObject> collection)
        {
            // Only the first attachment id is recorded; its bytes are copied into the archive
            // later by ExportContentToZip.
            var attachments = doc.Attachments ?? new int[0];

            if (attachments.Length == 0)
                return;

            var path = GetContentEntryPath(collection, doc);

            doc.Value["$file"] = path;
            _attachmentsTable.Add(new Tuple<string, int>(path, attachments[0]));
        }

        private void ExportContentToZip(ZipArchive zip)
        {
            foreach (var item in _attachmentsTable)
            {
                var entry = zip.CreateEntry(item.Item1);
                using (var entryStream = entry.Open())
                using (var source = _session.OpenAttachmentRead(item.Item2))
                {
                    // The handler receives the attachment stream and the entry's folder, which is
                    // the collection name, and may replace args.Data; whatever args.Data holds is
                    // what gets copied.
                    var args = new ExportHandlerArgs(source, Path.GetDirectoryName(entry.FullName));
                    _session.Engine.FireExport(ExportHandlerKind.BeforeExportToZip, args);
                    args.Data.CopyTo(entryStream);
                }
            }
        }

        private static string GetContentEntryPath(IDocumentCollection<JObject> collection, IDocumentEnvelope<JObject> doc)
        {
            const string FileNameFormat = "{0}.{1}";

            // Uses the document's Name, or its id when Name is absent, without folders, so the
            // entry stays in the collection's folder. Example: Name "plan", version 3 in "docs"
            // gives "docs/plan.3" on Windows.
            var name = Path.GetFileName(doc.Value.GetString("Name")
                       ?? doc.Id.ToString());

            var fileName = string.Format(FileNameFormat, name, doc.Version);

            // Documents in "reports" also get "_" plus the id appended; for example, Name "plan",
            // version 3 and id "abc" give "plan.3_abc".
            if (collection.Name == "reports")
                fileName += '_' + doc.Id.ToString();

            return Path.Combine(collection.Name, fileName);
        }
    }
}
