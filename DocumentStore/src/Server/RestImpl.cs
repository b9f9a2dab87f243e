/*
 * Registers a JSON REST API for a document store on an OWIN pipeline, covering collections,
 * documents, binary content, versions and access-control lists. Each route handler reads route
 * values, query strings or the request body, then does its store work inside a callback passed to
 * OpenDocumentSession. It writes the result with WriteJson or sets a status code. Document
 * creation, update, deletion and ACL edits are shared private helpers used by several routes. The
 * set of versioned collections is captured once at registration and consulted on every update and
 * revision request.
 */
using Microsoft.Owin;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Owin.Routing;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using CaltaBex.Common;
using CaltaBex.Impl;
using CaltaBex.Linq;

namespace CaltaBex.Server
{
    public static class RestImpl
    {
        /// <summary>
        /// Adds every route to app and returns the same builder so calls can be chained; throws
        /// ArgumentNullException when app is null.
        /// </summary>
        public static Owin.IAppBuilder UseDocumentsApi(this Owin.IAppBuilder app, string[] versionedCollections = null)
        {
            if (app == null)
                throw new ArgumentNullException("app");

            // A null list means no collection is versioned; the set is read by the update handlers
            // and the versions route for every request after registration.
            HashSet<string> versioned = new HashSet<string>(versionedCollections ?? new string[] { });
            // Passed to the update helpers as the flag that decides whether an update creates a
            // new version, e.g. with versionedCollections = ["orders"], an update to "orders" gets
            // true and one to "users" gets false.
            Predicate<string> newVersion = collectionName => versioned.Contains(collectionName);

            app.Route("collections")
                .Get(ctx => ctx.WriteJson(ctx.GetDocumentStore().GetCollections()));

            // The whole store as a JSON or zip stream, and back; a zip is told by its first bytes.
            app.Route("export")
                .Post(ctx =>
                {
                    // An empty or missing body gives an empty options object, so include and
                    // exclude stay null and zip defaults to false.
                    var options = ctx.ReadJObject() ?? new JObject();
                    ctx.Response.ContentType = "application/octet-stream";
                    // The export writes straight into the response body while the session is open;
                    // the callback returns null only because OpenDocumentSession expects a result.
                    ctx.OpenDocumentSession<IRootSession, object>(root =>
                    {
                        root.Export(ctx.Response.Body, new ExportOptions
                        {
                            Include = options["include"].IfNotNull(t => t.ToObject<HashSet<string>>()),
                            Exclude = options["exclude"].IfNotNull(t => t.ToObject<HashSet<string>>()),
                            Zip = options.Value<bool?>("zip") ?? false,
                        });
                        return null;
                    });
                    return Task.FromResult(0);
                });

            app.Route("import")
                .Post(ctx =>
                {
                    // Wrapping the body lets the first two bytes be inspected without consuming
                    // them, so Import still receives the whole stream.
                    using (var input = new PeekableStream(ctx.Request.Body))
                    {
                        // A body starting with the bytes 'P','K' is treated as a zip archive;
                        // anything else is imported as plain JSON.
                        var zip = input.Peek(0) == 'P' && input.Peek(1) == 'K';
                        ctx.OpenDocumentSession<IRootSession, object>(root => root.Import(input, new ImportOptions { Zip = zip }));
                    }
                    ctx.Response.StatusCode = 204;
                    return Task.FromResult(0);
                });

            // Lists the documents of a collection matching an optional JSON selector, optionally
            // as they were at a given version.
            app.Route("{collection}")
                .Get(async ctx =>
                {
                    var collectionName = ctx.GetRouteValue("collection");
                    var selectorText = ctx.Request.Query["selector"];
                    // No selector or an empty one becomes an empty JObject, which is passed to
                    // Find as the match-everything selector.
                    var selector = string.IsNullOrEmpty(selectorText) ? new JObject() : JObject.Parse(selectorText);
                    var versionText = ctx.Request.Query["version"];
                    // Parsed with the invariant culture; a non-numeric value makes
                    // Convert.ChangeType throw, while an absent or empty value means current
                    // versions.
                    int? version = !string.IsNullOrEmpty(versionText)
                        ? (int?)Convert.ChangeType(versionText, typeof(int), CultureInfo.InvariantCulture)
                        : null;

                    var documents = ctx.OpenDocumentSession(session =>
                    {
                        var collection = session.GetCollection(collectionName);
                        // With a version, each match is fetched again at that version; results
                        // that come back null are dropped, so documents without that version
                        // disappear from the list. ToArray runs the query before the session
                        // closes.
                        return collection.Find(selector)
                            .Select(doc => !version.HasValue ? doc : collection.Get(doc.Id, version))
                            .Where(doc => doc != null)
                            .Select(doc => doc.ToJObject())
                            .ToArray();
                    });
                    await ctx.WriteJson(documents);
                })
                .Post(async ctx =>
                {
                    MediaTypeHeaderValue contentType;
                    if (MediaTypeHeaderValue.TryParse(ctx.Request.ContentType ?? "", out contentType))
                    {
                        // A multipart/related body carries the document JSON in its first part and
                        // optional binary content in the parts after it.
                        if (contentType.MediaType == "multipart/related")
                        {
                            var requestContent = new StreamContent(ctx.Request.Body);
                            requestContent.Headers.ContentType = contentType;

                            var multipartProvider = await requestContent.ReadAsMultipartAsync(new MultipartRelatedStreamProvider());
                            if (multipartProvider.Contents.Count == 0)
                                throw new InvalidOperationException("No parts in multipart request");

                            var serializedDocument = multipartProvider.Contents[0];
                            var serializedDocumentText = await serializedDocument.ReadAsStringAsync();
                            var input = JToken.Parse(serializedDocumentText);

                            // Each remaining part is read synchronously with .Result;
                            // CreateDocument pairs them with the documents by position.
                            var id = CreateDocument(ctx, input, multipartProvider.Contents.Skip(1).Select(part => part.ReadAsStreamAsync().Result));
                            ctx.Response.StatusCode = 201;
                            await ctx.WriteJson(new { id });

                            return;
                        }
                    }

                    // Any other content type, or one that fails to parse, is read as a plain JSON
                    // body, either one object or an array of objects.
                    var jdoc = ctx.ReadJToken();
                    var documentId = CreateDocument(ctx, jdoc);
                    ctx.Response.StatusCode = 201;
                    // The id is a single id for an object body and an array of ids for an array
                    // body.
                    await ctx.WriteJson(new { id = documentId });
                });

            app.Get("{collection}/count", async ctx =>
            {
                var collectionName = ctx.GetRouteValue("collection");
                var count = ctx.OpenDocumentSession(session => session.GetCollection(collectionName).Count);

                await ctx.WriteJson(new { count });
            });

            // The collection-level ACL routes have no id in the route, so GetIds takes the ids
            // from the id query value or the JSON body instead.
            app.Route("{collection}/permissions")
                .Get(async (ctx) => await GetAcl(ctx, ctx.GetRouteValue("collection")))
                .Patch(async ctx =>
                {
                    var collectionName = ctx.GetRouteValue("collection");
                    await UpdateAcl(ctx, collectionName);
                });

            // A second registration of the bare collection route, used only for DELETE, which
            // removes by selector or by an id list.
            app.Route("{collection}")
                .Delete(ctx => DeleteDocument(ctx));

            app.Route("{collection}/{id}")
                .Get(async ctx =>
                {
                    // The id value may include a version; GetDocument throws
                    // DocumentNotFoundException when nothing matches.
                    var json = ctx.OpenDocumentSession(session =>
                        session.GetDocument(ctx).ToJObject());
                    await ctx.WriteJson(json);
                })
                .Put(ctx => UpdateDocument(ctx, newVersion, false))
                .Patch(ctx => UpdateDocument(ctx, newVersion, true))
                .Delete(ctx => DeleteDocument(ctx));

            // Only collections named at registration keep revisions; for others this answers 400
            // before a session is opened.
            app.Get("{collection}/{id}/versions", async ctx =>
            {
                var collectionName = ctx.GetRouteValue("collection");
                if (!versioned.Contains(collectionName))
                {
                    ctx.Response.StatusCode = 400;
                    await ctx.WriteJson(new { error = "Versioning for such collection not supported." });
                    return;
                }

                var id = ctx.GetRouteValue("id");
                var versions = ctx.OpenDocumentSession(session =>
                {
                    var collection = session.GetCollection(collectionName);
                    var revs = collection.GetRevisions(id);
                    var json = revs.Select(v => v.ToJObject()).ToArray();
                    // An empty revision list is reported as not found rather than as an empty
                    // array.
                    if (json.Length == 0)
                        throw new DocumentNotFoundException("Versions of document not found.");
                    return json;
                });
                await ctx.WriteJson(versions);
            });

            app.Route("{collection}/{id}/content")
                .Get(ctx => ReadDocumentContent(ctx))
                .Put(ctx => UpdateDocumentContent(ctx, newVersion));

            // PUT replaces the whole ACL of one document, whereas PATCH merges the given entries
            // into the existing ones.
            app.Route("{collection}/{id}/permissions")
                .Get(async (ctx) => await GetAcl(ctx, ctx.GetRouteValue("collection")))
                .Put(async ctx =>
                {
                    var collectionName = ctx.GetRouteValue("collection");
                    var id = ctx.GetRouteValue("id");
                    var acl = new AccessControlEntry[0];
                    string error = null;
                    try
                    {
                        // A malformed entry raises FormatException and becomes a 400 with its
                        // message; an entry for the Administrator role, matched
                        // case-insensitively, raises AccessDeniedException, which is not caught
                        // here and leaves the handler.
                        acl = await ReadAcl(ctx);
                        if (acl.Any(x => string.Equals(x.Role, "Administrator", StringComparison.InvariantCultureIgnoreCase)))
                            throw new AccessDeniedException("Administrator permissions can not be changed.");
                    }
                    catch (FormatException ex)
                    {
                        ctx.Response.StatusCode = 400;
                        error = ex.Message;
                    }

                    if (!string.IsNullOrEmpty(error))
                    {
                        await ctx.WriteJson(new { error });
                        return;
                    }

                    ctx.OpenDocumentSession(session => AclHelpers.ReplaceAcl(session, collectionName, id, acl));
                    ctx.Response.StatusCode = 204;
                })
                .Patch(async (ctx) => await UpdateAcl(ctx, ctx.GetRouteValue("collection")));

            // Reports the operations the current user may perform on the document, as the string
            // form of an Operations value.
            app.Route("{collection}/{id}/effectivepermissions")
                .Get(async ctx =>
                {
                    var document = ctx.OpenDocumentSession(session =>
                    {
                        // A denied read answers Operations.None instead of an error, so callers
                        // can probe access without failing.
                        try
                        {
                            return GetDocument(session, ctx);
                        }
                        catch (AccessDeniedException)
                        {
                            return null;
                        }
                    });
                    await ctx.WriteJson(new { operations = (document != null ? document.EffectiveOps : Operations.None).ToString() });
                });

            return app;
        }

        /// <summary>
        /// A missing body counts as an empty array; each JSON object becomes an entry, and the
        /// entries are passed through AccessControlEntry.Merge before being returned.
        /// </summary>
        private static async Task<AccessControlEntry[]> ReadAcl(IOwinContext ctx)
        {
            var input = ctx.ReadJArray();
            var aclObjects = (input ?? new JArray()).Values<JObject>().ToArray();
            var acl = AccessControlEntry.Merge(aclObjects.Select(p => AccessControlEntry.FromJson(p)));
            return acl;
        }

        /// <summary>
        /// Returns the ACL entries of every requested document, concatenated in the order of the
        /// ids.
        /// </summary>
        public static async Task GetAcl(IOwinContext ctx, string collectionName)
        {
            var ids = GetIds(ctx);
            if (ids.Length == 0)
            {
                ctx.Response.StatusCode = 400;
                await ctx.WriteJson("Id must be specified");
                return;
            }

            // With a selector, the answer lists the selected roles with their operations on the
            // document instead of the raw ACL entries.
            var selector = ctx.Request.Query.Get("selector", "");
            var acl = ctx.OpenDocumentSession(session =>
            {
                var result = new List<AccessControlEntry>();
                foreach (var id in ids)
                {
                    var documentAcl = AclHelpers.RetrieveAcl(session, collectionName, id).ToArray();

                    if (!string.IsNullOrEmpty(selector))
                    {
                        // ToDictionary throws ArgumentException if the stored ACL holds two
                        // entries with the same role name.
                        var map = documentAcl.ToDictionary(x => x.Role, x => x.Operations);
                        // The root role always maps to Operations.Root; a selected role absent
                        // from the ACL maps to Operations.None, e.g. map {Editors: Write} with
                        // roles Editors and Guests gives Editors: Write and Guests: None.
                        Func<Role, Operations> ops = role =>
                            {
                                Operations operations;
                                if (role.IsRoot())
                                    return Operations.Root;
                                if (!map.TryGetValue(role.Name, out operations))
                                    return Operations.None;
                                return operations;
                            };
                        result.AddRange(SelectRoles(ctx, selector).Select(role => new AccessControlEntry(role.Name, ops(role))));
                    }
                    else
                    {
                        result.AddRange(documentAcl);
                    }
                }

                return result.ToArray();
            });
            await ctx.WriteJson(new { value = acl });
        }

        /// <summary>
        /// Merges the given entries into the ACL of each id: a stored entry is dropped when the new
        /// list has the same role, ignoring case, and all others are kept.
        /// </summary>
        public static async Task UpdateAcl(IOwinContext ctx, string collectionName)
        {
            var ids = GetIds(ctx);
            if (ids.Length == 0)
            {
                ctx.Response.StatusCode = 400;
                await ctx.WriteJson("Id must be specified");
                return;
            }

            string error = null;
            AccessControlEntry[] acl = new AccessControlEntry[0];
            try
            {
                acl = await ReadAcl(ctx);
                // The same Administrator guard as the PUT route: AccessDeniedException is not
                // caught, only FormatException becomes a 400.
                if (acl.Any(x => string.Equals(x.Role, "Administrator", StringComparison.InvariantCultureIgnoreCase)))
                    throw new AccessDeniedException("Administrator permissions can not be changed.");
            }
            catch (FormatException ex)
            {
                ctx.Response.StatusCode = 400;
                error = ex.Message;
            }

            if (!string.IsNullOrEmpty(error))
            {
                await ctx.WriteJson(new { error });
                return;
            }

            ctx.OpenDocumentSession(session =>
            {
                // Case-insensitive so that a patch for "editors" replaces a stored "Editors"
                // entry.
                var roles = new HashSet<string>(acl.Select(e => e.Role), StringComparer.InvariantCultureIgnoreCase);

                foreach (var id in ids)
                {
                    var otherEntries = AclHelpers.RetrieveAcl(session, collectionName, id).ToArray();
                    // E.g. stored [Editors: Read, Viewers: Read] patched with [editors: Write]
                    // becomes [Viewers: Read, editors: Write]; the new entries always come last.
                    var newAcl = otherEntries.Where(e => !roles.Contains(e.Role)).Concat(acl).ToArray();
                    AclHelpers.ReplaceAcl(session, collectionName, id, newAcl);
                }
            });

            ctx.Response.StatusCode = 204;
        }

        /// <summary>
        /// Loads every role through a separate session opened as Users.LocalAdmin, then keeps those
        /// for which the compiled selector accepts the current user and the role.
        /// </summary>
        private static IEnumerable<Role> SelectRoles(IOwinContext ctx, string selector)
        {
            Role[] all;
            using (var session = ctx.GetDocumentStore().OpenSession<IDocumentSession>(Users.LocalAdmin))
            {
                // ToArray materializes the roles before the session is disposed, so the lazy Where
                // returned below runs only over the in-memory array.
                all = session.GetCollection<Role>().AsEnumerable().ToArray();
                var filter = RoleFilter.Compile(selector);
                var current = ctx.GetCurrentUser();
                var userInfo = UserInfo.Create(current, all);
                return all.Where(role => filter(userInfo, role));
            }
        }

        /// <summary>
        /// Adds one document or an array of documents to the route's collection and returns a
        /// single id or an array of ids.
        /// </summary>
        private static object CreateDocument(IOwinContext ctx, JToken input, IEnumerable<Stream> contents = null)
        {
            var collectionName = ctx.GetRouteValue("collection");
            contents = contents ?? Enumerable.Empty<Stream>();
            return ctx.OpenDocumentSession<object>(session =>
            {
                var collection = session.GetCollection(collectionName);
                if (input is JObject)
                {
                    var document = (JObject)input;
                    return collection.Add(
                        document,
                        stream =>
                        {
                            // Only the first content stream is used for a single object; with no
                            // streams the content callback writes nothing.
                            contents.FirstOrDefault().IfNotNull(c => c.CopyTo(stream));
                        });
                }
                else if (input is JArray)
                {
                    var jarray = (JArray)input;
                    // The n-th object gets the n-th content stream; objects beyond the streams are
                    // added without content.
                    var streams = contents.ToArray();
                    // OfType runs before the indexed Select, so the index counts only JSON
                    // objects: for [objA, 5, objB] with two streams, objA gets stream 0 and objB
                    // gets stream 1. ToArray forces every Add while the session is open.
                    var documents = jarray
                        .OfType<JObject>()
                        .Select((item, index) => new { item, contentStream = index < streams.Length ? streams[index] : null })
                        .Select(a => new { a, id = collection.Add(a.item, a.contentStream == null ? null : (Action<Stream>)a.contentStream.CopyTo) })
                        .ToArray();

                    return documents.Select(a => a.id).ToArray();
                }
                // A JSON value that is neither an object nor an array is rejected.
                throw new InvalidOperationException("Invalid JSON input.");
            });
        }

        /// <summary>
        /// Serves the stored content with no post-processing and no custom name; any exception
        /// comes from ReadDocumentContentImpl, which runs synchronously.
        /// </summary>
        private static async Task ReadDocumentContent(IOwinContext ctx)
        {
            var collectionName = ctx.GetRouteValue("collection");
            var id = ctx.GetRouteValue("id");
            ReadDocumentContentImpl(ctx, collectionName, id, null, null);
        }

        /// <summary>
        /// Streams a document's binary content to the response, choosing between plain,
        /// gzip-encoded, and attachment output. processContentStream may replace the stream and
        /// getName may supply the download name; either may be null.
        /// </summary>
        public static void ReadDocumentContentImpl(
            IOwinContext ctx,
            string collectionName,
            string idrev,
            Func<IDocumentSession, IDocumentEnvelope<JObject>, Stream, Stream> processContentStream,
            Func<Type, JObject, string> getName)
        {
            ctx.OpenDocumentSession(session =>
            {
                var collection = session.GetCollection(collectionName);
                var type = session.GetDocumentType(collection.Name);

                // The id may carry a version; passing false for the last-version flag lets
                // ParseVersion decide the version from idrev alone.
                Tools.DocumentVersion docVer = Tools.ParseVersion(idrev, false);

                var doc = collection.Get(docVer.DocumentId, docVer.Version);
                if (doc == null)
                {
                    throw new DocumentNotFoundException(collectionName, docVer.DocumentId);
                }

                var prop = doc.Value;
                // The MIME type comes from the document's ContentType property, then MimeType, and
                // falls back to application/xml when both are missing or empty.
                var mimeType = prop.Value<string>("ContentType") ?? prop.Value<string>("MimeType");
                if (string.IsNullOrEmpty(mimeType))
                {
                    mimeType = "application/xml";
                }

                // A PeekableStream lets HasGZipHeader look at the leading bytes without losing
                // them from the output.
                using (var stream = new PeekableStream(collection.OpenContentRead(doc)))
                {
                    Stream outputStream = stream;

                    Action<string, string> setHeader = (k, v) => ctx.Response.Headers.Set(k, v);

                    var zip = ctx.Request.Query.Get<bool>("zip", false);
                    var save = ctx.Request.Query.Get<bool>("save", false);
                    // getName, when given, supplies the default name; an explicit filename query
                    // value still wins in the next line, and without either the name is "file".
                    var name = (getName != null ? getName(type, prop) : ctx.Request.Query.Get<string>("filename", "file"));
                    var filename = ctx.Request.Query.Get("filename", name);

                    var isGZip = GzipTools.HasGZipHeader(stream);
                    // Content larger than 1,024,000 bytes, or of a type marked with
                    // DownloadAsGzipAttribute, is sent gzip-encoded unless save was requested;
                    // e.g. 2,000,000 bytes with save=false gives download = true.
                    var download = !save && (outputStream.Length > 1024000 || type.HasAttribute<DownloadAsGzipAttribute>(true));

                    if (processContentStream != null)
                    {
                        // The processor must see plain content, so stored gzip is unpacked first
                        // and isGZip cleared so later steps know the stream is no longer packed.
                        if (isGZip)
                        {
                            outputStream = GzipTools.UnGZip(outputStream);
                            isGZip = false;
                        }
                        outputStream = processContentStream(session, doc, outputStream);
                    }
                    if (zip || download)
                    {
                        mimeType = "application/octet-stream";
                    }

                    // Saving as a file always sends uncompressed bytes (or a zip archive), so
                    // stored gzip is unpacked here too.
                    if (save)
                    {
                        if (isGZip)
                        {
                            outputStream = GzipTools.UnGZip(outputStream);
                            isGZip = false;
                        }

                        if (zip)
                        {
                            filename = Path.ChangeExtension(filename, "zip");
                        }

                        setHeader("Pragma", "public");
                        setHeader("Expires", "0");
                        setHeader("Cache-Control", "must-revalidate, post-check=0, pre-check=0");
                        setHeader("Cache-Control", "public");
                        setHeader("Content-Description", "File Transfer");
                        // The plain filename keeps only characters 32 to 127 and swaps others for
                        // '_', while filename* carries the full name percent-encoded as UTF-8,
                        // e.g. "Ré.txt" becomes "R_.txt" and R%C3%A9.txt.
                        setHeader("Content-Disposition",
                            string.Format(
                                "attachment; filename=\"{0}\"; filename*=UTF-8''{1}",
                                new string(filename.Select(c => c >= 32 && c <= 127 ? c : '_').ToArray()),
                                Uri.EscapeDataString(filename)));
                        setHeader("Content-Transfer-Encoding", "binary");
                    }
                    else if (download)
                    {
                        // Tells the client to decode the body; the bytes sent below are gzip
                        // either way.
                        setHeader("Content-Encoding", "gzip");
                    }

                    ctx.Response.ContentType = mimeType;

                    if (save && zip)
                    {
                        // The archive entry uses name, which may differ from the filename given to
                        // the client.
                        ZipTools.Zip(outputStream, name, ctx.Response.Body);
                    }
                    else if (download && !isGZip)
                    {
                        GzipTools.GZip(outputStream, ctx.Response.Body);
                    }
                    else
                    {
                        outputStream.CopyTo(ctx.Response.Body);
                    }
                }

                return (object)null;
            });
        }

        /// <summary>
        /// Replaces only the binary content of the latest version, keeping its JSON value; the
        /// optional comment query value is recorded with the update.
        /// </summary>
        private static async Task UpdateDocumentContent(IOwinContext ctx, Predicate<string> newVersion)
        {
            var collectionName = ctx.GetRouteValue("collection");
            var comment = ctx.Request.Query.Get<string>("comment", "");
            ctx.OpenDocumentSession(session =>
            {
                // The true flag asks for the latest version, and a missing document throws
                // DocumentNotFoundException before anything is written.
                var doc = session.GetDocument(ctx, true);
                var collection = session.GetCollection(collectionName);
                collection.Update(doc.Id, doc.Value, stream => ctx.Request.Body.CopyTo(stream), comment, newVersion(collectionName));
            });
            ctx.Response.StatusCode = 204;
        }

        /// <summary>
        /// Reads the new document JSON, and optionally content, from the request, then hands them
        /// to the synchronous overload; isPatch selects merging over replacement.
        /// </summary>
        private static async Task UpdateDocument(IOwinContext ctx, Predicate<string> newVersion, bool isPatch)
        {
            JObject json;
            Stream content;

            MediaTypeHeaderValue contentType;
            content = null;
            if (MediaTypeHeaderValue.TryParse(ctx.Request.ContentType, out contentType))
            {
                if (contentType.MediaType == "multipart/related")
                {
                    var requestContent = new StreamContent(ctx.Request.Body);
                    requestContent.Headers.ContentType = contentType;

                    var multipartProvider = await requestContent.ReadAsMultipartAsync(new MultipartRelatedStreamProvider());
                    if (multipartProvider.Contents.Count == 0)
                        throw new InvalidOperationException("No parts in multipart request");

                    var serializedDocument = multipartProvider.Contents[0];
                    var serializedDocumentText = await serializedDocument.ReadAsStringAsync();
                    json = JObject.Parse(serializedDocumentText);

                    // Only the second part is used as content; any further parts are ignored.
                    content = multipartProvider.Contents.Count > 1
                        ? await multipartProvider.Contents[1].ReadAsStreamAsync()
                        : null;
                }
                else
                {
                    json = ctx.ReadJObject();
                }
            }
            else
            {
                json = ctx.ReadJObject();
            }

            UpdateDocument(ctx, json, content, newVersion, isPatch);
            ctx.Response.StatusCode = 204;
        }

        /// <summary>
        /// Writes a document in one session; for a patch the stored latest value is combined with
        /// the request JSON first, so json holds the full document afterwards.
        /// </summary>
        private static void UpdateDocument(IOwinContext ctx, JObject json, Stream content, Predicate<string> newVersion, bool isPatch)
        {
            ctx.OpenDocumentSession(session =>
            {
                var collectionName = ctx.GetRouteValue("collection");
                var collection = session.GetCollection(collectionName);
                var id = ctx.GetRouteValue("id");

                if (isPatch)
                {
                    var doc = GetDocument(session, ctx, true);

                    var result = doc.Value;
                    // PatchImpl.ApplyPatch takes the stored value and the request JSON and
                    // produces the document that is written below.
                    json = PatchImpl.ApplyPatch(result, json);
                }

                var comment = ctx.Request.Query["comment"] ?? string.Empty;
                // Without content only the JSON is updated; with content its bytes are copied into
                // the store's stream during the update.
                if (content == null)
                {
                    collection.Update(id, json, comment, newVersion(collectionName));
                }
                else
                {
                    collection.Update(id, json, stream => content.CopyTo(stream), comment, newVersion(collectionName));
                }
            });
        }

        /// <summary>
        /// Deletes either every document matching a JSON selector, answering the count, or a list
        /// of ids, answering 204.
        /// </summary>
        private static async Task DeleteDocument(IOwinContext ctx)
        {
            var selector = ctx.Request.Query["selector"];
            // A selector takes priority, so any ids sent together with it are not read.
            if (!string.IsNullOrEmpty(selector))
            {
                var deleted = ctx.OpenDocumentSession(session => session.GetCollection(ctx.GetRouteValue("collection")).Remove(JObject.Parse(selector)));
                await ctx.WriteJson(new { deleted });
                return;
            }

            var ids = GetIds(ctx);
            if (ids.Length == 0)
            {
                ctx.Response.StatusCode = 400;
                await ctx.WriteJson(new { error = "Id must be specified" });
                return;
            }

            ctx.OpenDocumentSession(session =>
            {
                var collectionName = ctx.GetRouteValue("collection");
                var collection = session.GetCollection(collectionName);
                var count = collection.Remove(ids);
                // Fewer removals than ids, e.g. 2 of 3, throws DocumentNotFoundException after
                // Remove has run on the ids it found.
                if (count != ids.Length)
                    throw new DocumentNotFoundException("Some of specified ids was not found");
            });

            ctx.Response.StatusCode = 204;
        }

        /// <summary>
        /// Resolves the route's collection and id, where the id may include a version, and throws
        /// DocumentNotFoundException when no document matches.
        /// </summary>
        private static IDocumentEnvelope<JObject> GetDocument(this IDocumentSession session, IOwinContext ctx, bool lastVersion = false)
        {
            var collectionName = ctx.GetRouteValue("collection");
            var collection = session.GetCollection(collectionName);
            var docVer = Tools.ParseVersion(ctx.GetRouteValue("id"), lastVersion);
            var document = collection.Get(docVer.DocumentId, docVer.Version);
            if(document == null)
            {
                throw new DocumentNotFoundException(collectionName, docVer.DocumentId);
            }
            return document;
        }

        /// <summary>
        /// Collects document ids from the route id, else the id query value, else an id property in
        /// a JSON body, as one comma-separated list.
        /// </summary>
        private static DocumentId[] GetIds(IOwinContext ctx)
        {
            var ids =
                ctx.GetRouteValue("id") ?? ctx.Request.Query.Get("id", string.Empty);

            // Only an empty string reaches the body; a route or query value is never combined with
            // it.
            if (ids == String.Empty)
            {
                var json = ctx.ReadJObject();
                ids = json.Value<string>("id") ?? string.Empty;
            }

            // Items are trimmed and blanks dropped, e.g. "a, b,,c " gives a, b and c; an empty
            // list makes callers answer 400.
            var docIds = ids.Split(',')
                .Select(s => new { s, trimmed = s.Trim() })
                .Where(a => a.trimmed.Length > 0)
                .Select(a => (DocumentId)a.trimmed)
                .ToArray();
            return docIds;
        }
    }
}
