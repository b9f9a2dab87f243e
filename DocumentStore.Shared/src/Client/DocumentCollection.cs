/*
 * Maps typed document operations for one named collection onto REST calls made through the
 * session's client, with paths rooted at the collection name. Reads fetch JSON and wrap each JSON
 * object in an envelope that holds both the raw JSON and a value deserialized to T; a response
 * that is not an object yields null or is dropped. Writes send the document as the body, or as a
 * multipart pair with the content when a stream-writing callback is given. Selector queries are
 * written as compact JSON and escaped into a "selector=" query string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CaltaBex.Common;

namespace CaltaBex.Client
{
	internal sealed class DocumentCollection<T> : IDocumentCollection<T>
	{
		readonly DocumentSession _store;

		public DocumentCollection(DocumentSession store, string name)
		{
			if (store == null) throw new ArgumentNullException(nameof(store));
			_store = store;
			Name = name;
		}

		public string Name { get; }

		/// <summary>
		/// Requests the "count" sub-path and reads its "count" property case-insensitively; a null
		/// response gives 0.
		/// </summary>
		public int Count
			=> JsonExtensions.IfNotNull(
				GetJson("count"),
				val => ((JObject)val).GetValueIgnoreCase("count", 0), 0);

		public T this[DocumentId id]
		{
			get
			{
				var doc = Get(id);
				// A response that is not a JSON object gives default(T) instead of throwing.
				return doc == null ? default(T) : doc.Value;
			}
		}

		/// <summary>
		/// A version is appended after a dot in invariant culture, so id abc with version 3
		/// requests "abc.3"; without a version only the id is requested.
		/// </summary>
		public IDocumentEnvelope<T> Get(DocumentId id, int? version = null) =>
			CreateDocumentInfo(GetJson(id + (version == null
			                                   ? String.Empty
			                                   : "." + version.Value.ToString(CultureInfo.InvariantCulture))));

		public Stream OpenContentRead(IDocumentEnvelope<T> doc)
		{
			if (doc == null) throw new ArgumentNullException(nameof(doc));
			// Id and version are joined by a dot, so the stream is the content of that exact
			// revision.
			var action = PathHelper.Join(Name, doc.Id + "." + doc.Version, "content");
			return _store.Client.GetStream(action);
		}

		public IEnumerable<IDocumentEnvelope<T>> GetRevisions(DocumentId id)
		{
			var action = PathHelper.Join(Name, id, "versions");
			var res = _store.Client.Get(action) as JArray;
			// A response that is not a JSON array yields an empty sequence.
			if (res == null)
				return Enumerable.Empty<IDocumentEnvelope<T>>();
			return GetDocs(res);
		}

		public IEnumerable<IDocumentEnvelope<T>> Scan()
		{
			// With no selector the query string is empty, so the whole collection is listed.
			return Find();
		}

		public DocumentId Add(T document, Action<Stream> writeStream, string comment, DocumentStatus status)
		{
			if (writeStream == null)
			{
				var response = _store.Client.Post(PathHelper.Join(Name), document);
				// Only the "id" property of the response is read as the new document's id.
				return JsonConvert.DeserializeAnonymousType(response.ToString(), new {id = String.Empty}).id;
			}
			var res = _store.Client.PostMultipart(Name, new RestClient.MimePart(document), new RestClient.MimePart(writeStream));
			return JsonConvert.DeserializeAnonymousType(res.ToString(), new {id = String.Empty}).id;
		}

		public void Update(DocumentId id, T document, Action<Stream> writeContent, string comment, bool newVersion)
		{
			// The comment travels in the query string for both the plain and multipart requests.
			var query = QueryStringBuilder.BuildQuery("comment", comment);
			if (writeContent == null)
			{
				_store.Client.Put(PathHelper.Join(Name, id), document, query);
				return;
			}

			_store.Client.PutMultipart(PathHelper.Join(Name, id), query, new RestClient.MimePart(document), new RestClient.MimePart(writeContent));
		}

		public void Remove(DocumentId id)
		{
			if (id == DocumentId.Null) throw new ArgumentNullException(nameof(id));
			Delete(PathHelper.Join(Name, id));
		}

		public int Remove(JObject selector)
		{
			if (selector == null) throw new ArgumentNullException(nameof(selector));
			var queryValue = BuildSelector(selector);
			// The server's "deleted" count is returned.
			return Delete(PathHelper.Join(Name), queryValue).Value<int>("deleted");
		}

		/// <summary>
		/// A missing "value" array is treated as empty, and the result is materialized into an
		/// array.
		/// </summary>
		public IEnumerable<AccessControlEntry> RetrieveAcl(DocumentId id)
			=>
				(_store.Client.Get($"{Name}/{id}/permissions")
					.Value<JArray>("value") ?? new JArray())
					.Values<JObject>()
					.Select(t => AccessControlEntry.FromJson(t)).ToArray();

		public void ReplaceAcl(DocumentId id, IEnumerable<AccessControlEntry> newAcl)
		{
			var path = $"{Name}/{id}/permissions";
			var entries = newAcl.ToArray();
			_store.Client.Put(path, entries);
		}

		static string BuildSelector(JObject selector)
		{
			// Null or property-less selectors give an empty query; {"a":1} becomes
			// "selector=%7B%22a%22%3A1%7D".
			if (selector != null && selector.Properties().Any())
				return "selector=" + Uri.EscapeDataString(selector.ToString(Formatting.None));
			return String.Empty;
		}

		JToken Delete(string path, string query = null)
		{
			return _store.Client.Delete(path, query: query);
		}

		public IDocumentEnvelope<T>[] Find(JObject selector = null)
		{
			string query = BuildSelector(selector);
			var res = GetJson(null, query) as JArray;
			return GetDocs(res);
		}

		public void ChangeStatus(DocumentId id, DocumentStatus status)
		{
			// Always throws NotSupportedException.
			throw new NotSupportedException();
		}

		static IDocumentEnvelope<T>[] GetDocs(JArray res)
		{
			return
				(res ?? new JArray()).Values<JObject>()
					.Select(d => CreateDocumentInfo(d))
					.ToArray();
		}

		JToken GetJson(string path, string query = null)
		{
			return _store.Client.Get(PathHelper.Join(Name, path), query);
		}

		static IDocumentEnvelope<T> CreateDocumentInfo(JToken token)
		{
			var json = token as JObject;
			// Tokens that are not objects, including null, produce a null envelope.
			if (json == null) return null;
			T doc = DeserializeDocument(json);
			return new DocumentEnvelope<T>(json, doc);
		}

		static T DeserializeDocument(JObject json)
		{
			// For JObject the same instance is returned, so the envelope's JSON and value are one
			// object.
			if (typeof(T) == typeof(JObject)) return (T)(object)json;
			// TypeNameHandling.None keeps "$type" entries in stored JSON from choosing the runtime
			// type.
			var ser = JsonSerializer.CreateDefault(new JsonSerializerSettings {TypeNameHandling = TypeNameHandling.None});
			return json.ToObject<T>(ser);
		}
	}
}
