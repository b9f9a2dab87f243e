/*
 * Reads a JSON export, either a plain stream or a zip archive holding data.json plus content
 * files, and writes its documents and roles into the session's database. Import picks the source
 * and sets _contentResolver so "$file" references can be loaded. ImportInternal then walks the
 * "content" object collection by collection, calling ImportDocument for each array element. Each
 * document gets an id through the shared mapper and passes through BeforeImport handlers. It is
 * then updated in place when a matching record exists, or inserted otherwise, together with its
 * attachment and ACL, while roles take a separate path matched by id or name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CaltaBex.Common;
using CaltaBex.Esent;
using CaltaBex.Linq;

namespace CaltaBex.Documents
{
    internal class ImportImpl
    {
        private readonly DocumentSession _session;
        /// <summary>
        /// Created once per instance, so "$"-prefixed ids seen in one Import call keep their
        /// mapping in later calls on the same object; Import returns it so the caller can read
        /// those mappings.
        /// </summary>
        private readonly IImportMapper _mapper;
        private readonly Attachments _attachments;
        /// <summary>
        /// Turns a "$file" path into bytes; it is set only while ImportFile or ImportZip runs and
        /// is reset to null afterwards.
        /// </summary>
        private Func<string, byte[]> _contentResolver;

        public ImportImpl(DocumentSession session)
        {
            if (session == null) throw new ArgumentNullException("session");
            _session = session;
            _attachments = new Attachments(session.Connection);
            _mapper = new ImportMapper(x => _session.GenerateId(x));
        }
        
        public IImportMapper Import(Stream input, ImportOptions options = null)
        {
            if (options == null) options = new ImportOptions();
            if (options.Zip) ImportZip(input, options); else ImportFile(input, options);
            return _mapper;
        }

        private void ImportFile(Stream input, ImportOptions options)
        {
            // Paths are resolved against options.BasePath and checked to stay inside it before the
            // file is read.
            _contentResolver = path => File.ReadAllBytes(ResolveContentPath(options.BasePath, path));
            ImportInternal(input, options);
            _contentResolver = null;
        }

        private static string ResolveContentPath(string basePath, string path)
        {
            // Without a base path, files are read from the current directory and below it.
            if (string.IsNullOrEmpty(basePath)) basePath = Environment.CurrentDirectory;
            var root = Path.GetFullPath(basePath);
            var full = Path.GetFullPath(Path.Combine(root, path));
            // The trailing separator keeps a sibling such as C:\data2\x.bin from passing the
            // prefix test for root C:\data; with path ..\x.bin the full path becomes C:\x.bin,
            // fails the test and throws.
            var prefix = root.EndsWith(Path.DirectorySeparatorChar.ToString()) ? root : root + Path.DirectorySeparatorChar;
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("File path is outside of the base path");
            return full;
        }

        private void ImportZip(Stream input, ImportOptions options)
        {
            using (TempStreamHelper.EnsureSeekable(ref input))
            using (var zip = new ZipArchive(input, ZipArchiveMode.Read))
            {
                // The resolver reads entries from the open archive, so it works only inside this
                // using block; a missing entry yields an empty array rather than null, so "$file"
                // is still removed from the document.
                _contentResolver = path =>
                {
                    var entry = zip.GetEntry(path);
                    return entry == null? new byte[0] : entry.Open().ToByteArray();
                };

                // The data.json entry is copied into a temporary stream and rewound before
                // parsing, while the archive stays open for content lookups.
                using (TempStreamHelper.OpenTempStream(out var json))
                {
                    var entry = zip.GetEntry("data.json");
                    using (var jsonPart = entry.Open()) jsonPart.CopyTo(json);
                    json.Position = 0;
                    ImportInternal(json, options);
                }

                _contentResolver = null;
            }
        }

        private void ImportInternal(Stream input, ImportOptions options)
        {

            using (var jsonReader = new JsonTextReader(new StreamReader(input)))
            {
                // The root object may hold only a "content" property, matched case-insensitively;
                // any other property aborts the import with an exception.
                jsonReader.ReadObject(property =>
                {
                    switch (property.ToLowerInvariant())
                    {
                        case "content":
                            ImportContent(jsonReader, options);
                            break;
                        default:
                            throw new InvalidOperationException("Invalid property in input json");
                    }
                });
            }
        }

        private void ImportContent(JsonReader jsonReader, ImportOptions options)
        {
            // Each property of "content" names a collection and holds an array of documents; the
            // collection is fetched before its documents are read.
            jsonReader.ReadObject(collectionName =>
            {
                _session.GetCollection(collectionName);
                jsonReader.ReadArray(() => ImportDocument(jsonReader, collectionName, options));
            });
        }

        private void ImportDocument(JsonReader jsonReader, string collectionName, ImportOptions options)
        {
            // Json logic:
            var doc = JObject.Load(jsonReader);

            // The pseudo collection "$roles" is written to the role table instead of a document
            // collection, and "$sysdata" entries are read and dropped.
            if (string.Equals(collectionName, "$roles", StringComparison.OrdinalIgnoreCase))
            {
                ImportRole(doc);
                return;
            }

            if (string.Equals(collectionName, "$sysdata", StringComparison.OrdinalIgnoreCase))
                return; // skip internal data

            var id = doc.Value<string>("Id");
            var version = doc.Value<int?>("Version");
            var value = doc.Value<JObject>("Value");
            // When the document has no Created or Modified property, today's date is stored
            // instead.
            var created = doc.Children().FirstOrDefault(x => x.HasValues && x.Type == JTokenType.Property && x.Path == "Created") != null ? doc.Value<DateTime>("Created") : DateTime.Today;
            var createdBy = doc.Value<string>("CreatedBy") ?? "";
            var modified = doc.Children().FirstOrDefault(x => x.HasValues && x.Type == JTokenType.Property && x.Path == "Modified") != null ? doc.Value<DateTime>("Modified") : DateTime.Today;
            var modifiedBy = doc.Value<string>("ModifiedBy") ?? "";
            var comment = doc.Value<string>("Comment") ?? "";

            var permissions = doc.Value<JArray>("Permissions");
            var metadata = doc.Value<JObject>("Metadata");

            // Business logic:
            if (value == null) throw new InvalidOperationException("Document Value is null");
            // With ImportContent off, embedded "$data" or "$file" keys are not extracted and stay
            // in the stored document.
            var data = options.ImportContent ? ExtractData(value) : null;

            var docId = GetImportId(id, collectionName);
            // BeforeImport handlers may replace both the document and its data, so the BSON, the
            // attachment and the record are built from before.Document and before.Data only after
            // the handlers ran.
            var before = new BeforeImportHandlerArgs(_session, _mapper, collectionName, docId, version ?? 1, value, data.UnGzip());
            _session.Engine.FireImport(HandlerKind.BeforeImport, before);
            data = before.Data;
            value = before.Document;
            var bson = value.ToBson();
            var meta = metadata.IfNotNull(x => x.ToBson());
            // The ACL is null when ImportAcl is off; the update below then keeps the record's
            // current ACL, while an insert stores the null.
            var acl = options.ImportAcl ? ImportPermissions(permissions, options.SharingBehavior) : null;

            // The lookup uses the original id, not docId, so a "$" id never matches an existing
            // record and always leads to an insert.
            var bookmark = GetDocumentBookmark(collectionName, id, version);
            // The attachment is staged first and committed only after the record was written; if
            // InsertOrUpdate throws, for example AccessDeniedException, the pending attachment is
            // disposed without a commit.
            using (var pending = _attachments.AddPending(data))
            {
                var attachmentId = pending.AttachmentId;
                InsertOrUpdate<DocumentRecord>(bookmark, collectionName, (ref DocumentRecord currentRecord) =>
                    {
                        if (!options.ImportAcl)
                            acl = currentRecord.Acl;
                        currentRecord.Bson = bson;
                        currentRecord.Meta = meta;
                        currentRecord.Acl = acl;
                        currentRecord.Created = created;
                        currentRecord.CreatedBy = createdBy;
                        currentRecord.Modified = modified;
                        currentRecord.ModifiedBy = modifiedBy;
                        currentRecord.Comment = comment;
                        // Without ImportContent the record's existing attachments are kept
                        // unchanged.
                        currentRecord.Attachments = options.ImportContent
                                                        ? currentRecord.Attachments.ReplaceAttachment(
                                                            attachmentId)
                                                        : currentRecord.Attachments;
                    }, () => new DocumentRecord(docId, version ?? 1, bson, meta, acl, created, modified, createdBy,
                                                modifiedBy, comment, attachmentId.ToAttachmentList(), 0));
                pending.Commit();
            }
            // AfterImport fires only once the record and its attachment were stored.
            var after = new AfterImportHandlerArgs(_session, collectionName, docId, version ?? 1);
            _session.Engine.FireImport(HandlerKind.AfterImport, after);
        }

        /// <summary>
        /// Roles are matched by numeric Id first and by Name second; entries without a Value or
        /// Name, and the Administrator role, are skipped. Each permission contributes its Object to
        /// OpNames and its parsed Ops to Perms at the same index.
        /// </summary>
        private void ImportRole(JToken doc)
        {
            var id = doc.Value<int?>("Id");
            // {"Value":{"Name":"Administrator","Type":"Administrator","Permissions":[]}}
            var value = doc.Value<JObject>("Value");
            if (value == null) return; // ignore pseudo roles
            var name = value.Value<string>("Name");
            if (name == null) return;
            if (name == "Administrator") return;
            var type = value.Value<string>("Type");
            var roleType = RoleType.User;
            // Type is parsed case-insensitively; an empty type keeps RoleType.User.
            if (!string.IsNullOrEmpty(type)) Enum.TryParse(type, true, out roleType);
            var permissions = value.Value<JArray>("Permissions");

            var arrayObjects = permissions != null ? permissions.Select(p => p.Value<string>("Object")).ToArray() : new string[0];
            var arrayOps = permissions != null
                               ? permissions.Select(p =>
                                                    JTokenOperations(p["Ops"])).ToArray()
                               : new Operations[0];
            var bookmark = GetRoleBookmark(id, name);
            InsertOrUpdate<RoleRecord>(bookmark, RoleRecord.TableName, (ref RoleRecord currentRecord) =>
            {
                currentRecord.Name = name;
                currentRecord.Type = roleType;
                currentRecord.OpNames = arrayObjects;
                currentRecord.Perms = arrayOps;
            }, () => new RoleRecord(id ?? 0, name, arrayObjects, arrayOps, (int)roleType, new int[0]));
        }

        /// <summary>
        /// A missing Ops token means no operations; the text is parsed case-sensitively, and an
        /// unparsable value yields the default Operations value.
        /// </summary>
        private static Operations JTokenOperations(JToken token) {
            if (token == null) return Operations.None;
            var name = token.ToString();
            Operations result;
            Enum.TryParse(name, out result);
            return result;
        }

        /// <summary>
        /// Embedded base64 "$data" wins over a "$file" reference; whichever key supplied the bytes
        /// is removed so it is not stored in the document's BSON. Returns null when neither key is
        /// present.
        /// </summary>
        private byte[] ExtractData(JObject value)
        {
            var result = GetData(value, "$data", Convert.FromBase64String);
            if (result != null)
            {
                value.Remove("$data");
                return result;
            }
            result = GetData(value, "$file", _contentResolver);
            if (result != null)
            {
                value.Remove("$file");
            }
            return result;
        }

        private static byte[] GetData(JObject json, string key, Func<string, byte[]> action)
        {
            var data = json.Value<string>(key);
            if (data != null) return action(data);
            return null;
        }

        /// <summary>
        /// Exactly one of update or insert runs: a non-empty bookmark selects the existing record,
        /// and the permission checked is Update or Insert to match, with the last argument telling
        /// whether the table holds documents. The cursor is opened before the check and disposed
        /// afterwards in either case.
        /// </summary>
        private void InsertOrUpdate<T>(Bookmark bookmark, string tableName, UpdateAction<T> update, Func<T> insert)
        {
            using (var cursor = _session.Connection.OpenForUpdate<T>(tableName))
            {
                if (!bookmark.IsEmpty)
                {
                    cursor.Goto(bookmark);
                    if (!_session.PermissionsResolver.Can(Operations.Update, tableName,
                                                          typeof(T) == typeof(DocumentRecord)))
                        throw new AccessDeniedException();
                    cursor.Update(update);
                }
                else
                {
                    if (!_session.PermissionsResolver.Can(Operations.Insert, tableName,
                                                          typeof(T) == typeof(DocumentRecord)))
                        throw new AccessDeniedException();
                    cursor.Insert(insert());
                }
            }
        }

        private Bookmark GetDocumentBookmark(string collectionName, string id, int? version)
        {
            // Empty ids and "$" placeholders never refer to stored records.
            if (string.IsNullOrEmpty(id) || id.StartsWith("$")) return Bookmark.Empty;

            // Scans the records with this id and returns the first one, or, when a version is
            // given, the first with that version; no match means the caller inserts.
            using (var cursor = _session.Connection.Open<DocumentRecord>(collectionName))
                using (var filtered = cursor.FilterBetween(DocumentRecord.IdIndexName, id, Int32.MaxValue, id, Int32.MinValue))
                   while (filtered.MoveNext())
                        if (!version.HasValue || filtered.Current.Version == version.Value)
                            return filtered.Bookmark;

            return Bookmark.Empty;
        }

        private Bookmark GetRoleBookmark(int? id, string name)
        {
            if (!id.HasValue && string.IsNullOrEmpty(name)) return Bookmark.Empty;

            // An id match takes priority; if none is found, the lookup falls back to the role
            // name.
            if (id.HasValue)
            {
                using (var cursor = _session.Connection.Open<RoleRecord>(RoleRecord.TableName))
                using (var filtered = cursor.FilterEquals(RoleRecord.IdIndexName, id.Value))
                    if (filtered.MoveNext()) return filtered.Bookmark;
            }

            using (var cursor = _session.Connection.Open<RoleRecord>(RoleRecord.TableName))
            using (var filtered = cursor.FilterEquals(RoleRecord.NameIndexName, name))
                return filtered.MoveNext() ? filtered.Bookmark : Bookmark.Empty;
        }

        private DocumentId GetImportId(string id, string collectionName)
        {
            // Non-empty ids go through the mapper: a plain id such as "abc" is kept, while "$abc"
            // is mapped once per collection and the same result is reused for later occurrences.
            if (string.IsNullOrEmpty(id)) return _session.GenerateId(collectionName);
            return _mapper.MapId(id, collectionName);
        }

        /// <summary>
        /// With no permissions in the input, the user's default ACL is used, with Everyone read
        /// added for Replace and Append. Otherwise the entries from JSON, plus Everyone read when
        /// appending, are merged and packed per role. Entries whose role is unknown, for which Pack
        /// returns -1, are dropped.
        /// </summary>
        private int[] ImportPermissions(JArray permissions, SharingBehavior sharing)
        {
            var everyoneRead = new AccessControlEntry("Everyone", Operations.Select);
            if (permissions == null)
            {
                var result = _session.UserContext.GetDefaultAcl();
                if (sharing == SharingBehavior.Replace || sharing == SharingBehavior.Append)
                {
                    result = Acl.Split(Acl.Merge(result.Concat(new[] {Pack(everyoneRead)}).ToArray()));
                }
                return result;
            }
            var collection = permissions.OfType<JObject>().Select(AccessControlEntry.FromJson);
            if (sharing == SharingBehavior.Append)
                collection = collection.Concat(new[] { everyoneRead });
            return
                Acl.Split(AccessControlEntry.Merge(collection).Select(e => new {e, p = Pack(e)}).Where(a => a.p > 0)
                                            .Select(a => a.p).ToArray());
        }

        private int Pack(AccessControlEntry entry)
        {
            // Roles are matched by name ignoring case; the role id must parse as an
            // invariant-culture integer to be packed together with the operations.
            var role = Roles.Find(x => string.Equals(x.Name, entry.Role, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            if (role == null) return -1;
            return AclEntryPacked.Make(int.Parse((string)role.Id, CultureInfo.InvariantCulture), entry.Operations);
        }

        private IDocumentCollection<Role> Roles
        {
            get { return _session.GetCollection<Role>(); }
        }

    }
}
