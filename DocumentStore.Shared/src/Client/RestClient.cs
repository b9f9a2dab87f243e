/*
 * Wraps a JSON REST service behind blocking calls. Each public method builds a URL from Endpoint,
 * the path, a per-call query and the instance's QueryParameters, then sends the request. A failed
 * reply becomes an exception or a call to a shared error handler. Most calls go through
 * DoActionWithHttpClient, which takes a process-wide lock, resets the one static HttpClient's
 * default headers from this instance, runs the request and waits on each task's Result. Multipart
 * uploads use HttpWebRequest via DoActionWithWebRequest instead, with the same headers set on each
 * request. Every error body reaches ProcessError, which picks a coded or typed path from its
 * ErrorCode and Error fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text;
using System.Threading;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using CaltaBex.Common;

namespace CaltaBex.Client
{
    public sealed class RestClient : IDisposable
    {
        /// <summary>
        /// Extra headers sent on every request of this instance; may be null. They are applied
        /// after the auth token on both the HttpClient and HttpWebRequest paths.
        /// </summary>
        private readonly IDictionary<string, string> _headers;

        /// <summary>
        /// Serialises every HttpClient call across all instances, since FillHeaders rewrites the
        /// default headers of the one shared client before each request.
        /// </summary>
        private static object httpClientActionLock = new object();

        internal const string DefaultEndpoint = "http://localhost:42011/api";
        /// <summary>
        /// Used only for HttpWebRequest calls, in milliseconds: 1000*60*30 = 1,800,000 ms, the same
        /// 30 minutes set on HttpClient.
        /// </summary>
        private const int RequestTimeout = 1000*60*30; // 30 min
        /// <summary>
        /// Static, so every instance uses the last non-null handle passed to any constructor for
        /// coded errors; while it is null, coded errors throw a plain Exception.
        /// </summary>
        private static Action<JObject> _errorCodeHandle;

        /// <summary>
        /// One client for the whole process, which decompresses gzip and deflate replies;
        /// per-instance headers cannot stay on it, hence FillHeaders under the lock.
        /// </summary>
        private static readonly HttpClient HttpClient =
            new HttpClient(new HttpClientHandler {AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate})
                {Timeout = TimeSpan.FromMinutes(30)};

        /// <summary>
        /// Reads the endpoint from the connection string named connectionName, or "storage" when
        /// none is given, and falls back to DefaultEndpoint when that entry is missing or empty.
        /// </summary>
        public static RestClient Create(Action<JObject> handle, string authToken, string connectionName = null, IDictionary<string, string> headers = null, string[] queryParameters = null)
        {
            if (String.IsNullOrEmpty(connectionName)) connectionName = "storage";
            var endpoint = DefaultEndpoint;
            var connection = System.Configuration.ConfigurationManager.ConnectionStrings[connectionName];
            if (connection != null && !String.IsNullOrEmpty(connection.ConnectionString)) endpoint = connection.ConnectionString;

            return new RestClient(handle, endpoint, authToken, headers, queryParameters);
        }

        /// <summary>
        /// A null or empty endpoint becomes DefaultEndpoint, and a null handle leaves the shared
        /// error handler as it was.
        /// </summary>
        public RestClient(Action<JObject> handle, string endpoint, string authToken, IDictionary<string, string> headers = null, string[] queryParameters = null)
        {
            _headers = headers;
            endpoint = !String.IsNullOrEmpty(endpoint) ? endpoint : DefaultEndpoint;
            if (handle != null)
                _errorCodeHandle = handle;

            Endpoint = endpoint;
            AuthToken = authToken;
            QueryParameters = queryParameters;
        }

        /// <summary>
        /// Clears and refills the shared client's default headers. It is called only inside the
        /// lock in DoActionWithHttpClient, because another instance may have left its own headers
        /// there.
        /// </summary>
        private void FillHeaders()
        {
            HttpClient.DefaultRequestHeaders.Clear();
            if (!String.IsNullOrEmpty(AuthToken))
                HttpClient.DefaultRequestHeaders.Add(HttpHeaders.AuthToken, AuthToken);
            if (_headers != null && _headers.Count > 0)
            {
                foreach (var header in _headers)
                    HttpClient.DefaultRequestHeaders.Add(header.Key, header.Value);
            }
        }

        public void Dispose()
        {

        }

        public string Endpoint { get; set; }

        public string AuthToken { get; set; }

        public string[] QueryParameters { get; set; }

        /// <summary>
        /// Returns the raw reply bytes. On a failed status the body is parsed as JSON and passed to
        /// ProcessError; if that returns, the method carries on and returns the body's bytes.
        /// </summary>
        public byte[] Download(string path, string query = null)
        {
            return DoActionWithHttpClient(client =>
            {
                string url = BuildUrl(path, query);
                var response = client.GetAsync(url).Result;
                if (!response.IsSuccessStatusCode) ProcessError(JToken.Parse(response.Content.ReadAsStringAsync().Result));
                return response.Content.ReadAsByteArrayAsync().Result;
            });
        }

        /// <summary>
        /// Parses the reply as JSON; an empty body makes JToken.Parse throw, where Send returns an
        /// empty object instead.
        /// </summary>
        public JToken Get(string path, string query = null)
        {
            return DoActionWithHttpClient(client =>
            {
                string url = BuildUrl(path, query);
                var response = client.GetAsync(url).Result;
                if (!response.IsSuccessStatusCode) ProcessError(JToken.Parse(response.Content.ReadAsStringAsync().Result));

                return JToken.Parse(response.Content.ReadAsStringAsync().Result);
            });
        }

        /// <summary>
        /// The caller owns and must dispose the returned stream; for a non-JSON reply it is the
        /// network stream itself.
        /// </summary>
        public Stream GetStream(string path, string query = null)
        {
            return DoActionWithHttpClient(client =>
            {
                var response = client.GetAsync(BuildUrl(path, query)).Result;

                var stream = response.Content.ReadAsStreamAsync().Result;
                // A JSON reply is read as an error body. It is buffered so it can be parsed and
                // then rewound; if ProcessError returns on a reply that succeeded, the caller gets
                // the buffered JSON.
                var contentType = response.Content.Headers.ContentType;
                if (contentType != null && contentType.MediaType == "application/json")
                {
                    var ms = new MemoryStream();
                    stream.CopyTo(ms);
                    stream.Close();
                    ms.Seek(0, SeekOrigin.Begin);
                    ProcessError(JToken.Parse(new StreamReader(ms).ReadToEnd()));
                    ms.Seek(0, SeekOrigin.Begin);
                    stream = ms;
                }
                // Any other failed reply, such as an HTML error page, is not the content.
                response.EnsureSuccessStatusCode();
                return stream;
            });
        }

        /// <summary>
        /// Sends a byte[] as it is and anything else as UTF-8 JSON from ToJson, with no content
        /// type set, and returns the reply stream for the caller to read and dispose.
        /// </summary>
        public Stream PostAndReadStream(string path, object data, string query = null)
        {
            return DoActionWithHttpClient(client =>{
                string url = BuildUrl(path, query);
                var dataBytes = data is byte[] ? (byte[]) data : Encoding.UTF8.GetBytes(ToJson(data));

                var response = client.SendAsync(new HttpRequestMessage(HttpMethod.Post, url)
                    {
                        Content = new ByteArrayContent(dataBytes)
                    }).Result;
                if (!response.IsSuccessStatusCode) ProcessError(JToken.Parse(response.Content.ReadAsStringAsync().Result));

                return response.Content.ReadAsStreamAsync().Result;
            });
        }

        #region Posts and Puts
        /// <summary>
        /// The stream is sent as it is under chunked transfer encoding; see SendStream.
        /// </summary>
        public JToken PostStream(string path, Stream stream, string query = null)
        {
            return SendStream(path, "POST", stream, query);
        }

        public JToken PutStream(string path, Stream stream, string query = null)
        {
            return SendStream(path, "PUT", stream, query);
        }

        /// <summary>
        /// contentType only sets the body's Content-Type header; the body is still JSON unless data
        /// is a byte[].
        /// </summary>
        public JToken Post(string path, object data, string query = null, string contentType = null)
        {
            return Send("POST", path, data, query, contentType);
        }

        public JToken Put(string path, object data, string query = null, string contentType = null)
        {
            return Send("PUT", path, data, query, contentType);
        }

        public JToken Patch(string path, object data, string query = null)
        {
            return Send("PATCH", path, data, query);
        }

        /// <summary>
        /// With data null, ToJson yields the text null, so the request still carries a body.
        /// </summary>
        public JToken Delete(string path, object data = null, string query = null)
        {
            return Send("DELETE", path, data, query);
        }

        /// <summary>
        /// Uses HttpWebRequest so parts stream to the server as they are written; no per-call query
        /// is taken, so only QueryParameters are appended.
        /// </summary>
        public JToken PostMultipart(string path, params MimePart[] parts)
        {
            var url = BuildUrl(path, null);
            return DoActionWithWebRequest(url, "POST", request =>
            {
                return SendMultipart(request, parts);
            });
        }

        /// <summary>
        /// query comes before parts because parts is a params array; pass null to send none.
        /// </summary>
        public JToken PutMultipart(string path, string query = null, params MimePart[] parts)
        {
            string url = BuildUrl(path, query);
            return DoActionWithWebRequest(url, "PUT", request =>
            {
                return SendMultipart(request, parts);
            });
        }

        /// <summary>
        /// Buffers the body in memory and reads the reply as text before checking the status, so
        /// one read serves both the error path and the result. An empty reply yields an empty
        /// JObject rather than a parse error.
        /// </summary>
        private JToken Send(string method, string path, object data, string query = null, string contentType = null)
        {
            return DoActionWithHttpClient(client =>
                {
                    string url = BuildUrl(path, query);
                    var content = new ByteArrayContent(data is byte[] ? (byte[]) data : Encoding.UTF8.GetBytes(ToJson(data)));

                    if (contentType != null)
                        content.Headers.ContentType = new MediaTypeHeaderValue(contentType);

                    var request = new HttpRequestMessage(HttpMethodFromString(method), url) {Content = content};

                    var response = client.SendAsync(request).Result;

                    string responseText = response.Content.ReadAsStringAsync().Result;
                    if (!response.IsSuccessStatusCode) ProcessError(JToken.Parse(responseText));

                    return String.IsNullOrEmpty(responseText) ? new JObject() as JToken : JToken.Parse(responseText);
                });
        }

        /// <summary>
        /// Passes true so DoActionWithHttpClient marks the request as chunked; StreamContent reads
        /// the stream while the request is sent.
        /// </summary>
        private JToken SendStream(string path, string method, Stream stream, string query = null)
        {
            return DoActionWithHttpClient(client =>
            {
                string url = BuildUrl(path, query);
                
                var response = client
                    .SendAsync(new HttpRequestMessage(HttpMethodFromString(method), url) {Content = new StreamContent(stream)})
                    .Result;

                string responseText = response.Content.ReadAsStringAsync().Result;
                if (!response.IsSuccessStatusCode) ProcessError(JToken.Parse(responseText));
                return String.IsNullOrEmpty(responseText) ? new JObject() as JToken : JToken.Parse(responseText);
            }, true);
        }

        /// <summary>
        /// Writes a multipart/related body straight to the request stream: a leading blank line,
        /// then for each part a boundary line, its headers, a blank line, its content and a line
        /// end, then the closing boundary. With two parts and boundary B the lines are --B, JSON
        /// part, --B, binary part, --B--.
        /// </summary>
        private static JToken SendMultipart(HttpWebRequest request, params MimePart[] parts)
        {
            // A GUID after the dashes makes the boundary unlikely to occur inside part content.
            var boundary = "---------------------------" + Guid.NewGuid();

            // Without write buffering the length is unknown before the parts are written, so the
            // body must be sent chunked.
            request.AllowWriteStreamBuffering = false;
            request.SendChunked = true;
            request.ContentType = "multipart/related; type=\"application/json\"; boundary=" + boundary;

            using (var stream = request.GetRequestStream())
            using (var writer = new StreamWriter(stream, Encoding.UTF8))
            {
                // MIME lines must end in CRLF, whatever the platform's default newline.
                writer.NewLine = "\r\n";
                writer.WriteLine();
                foreach (var part in parts)
                {
                    writer.WriteLine("--" + boundary);
                    writer.WriteLine("Content-Type: {0}", part.ContentType);
                    if (part.IsBinary)
                        writer.WriteLine("Content-Transfer-Encoding: binary");
                    writer.WriteLine();
                    part.WriteTo(writer);
                    writer.WriteLine();
                }
                writer.WriteLine("--" + boundary + "--");
            }
            // GetResponse throws WebException on an error status, which DoActionWithWebRequest
            // passes to ProcessError; a successful reply is still checked for an error body.
            using (var response = request.GetResponse())
            using (var stream = response.GetResponseStream())
            using (var reader = new StreamReader(stream))
            {
                var text = reader.ReadToEnd();
                // A blank or whitespace-only reply gives an empty JObject.
                var result = !String.IsNullOrWhiteSpace(text) ? JToken.Parse(text) : new JObject() as JToken;
                ProcessError(result);
                return result;
            }
        }
        #endregion

        #region Utils

        private string BuildUrl(string path, string query = null)
        {
            var url = PathHelper.Join(Endpoint, path);

            var queryParam = QueryParameters != null ? QueryStringBuilder.BuildQuery(QueryParameters) : string.Empty;
            return ConcatStrings(url, "?", ConcatStrings(query, "&", queryParam));
        }

        /// <summary>
        /// Adds the separator only when both sides are non-empty, so a missing query or
        /// QueryParameters leaves no stray ? or &amp;.
        /// </summary>
        private static string ConcatStrings(string left, string separator, string right)
        {
            if (String.IsNullOrEmpty(left)) return right;
            if (String.IsNullOrEmpty(right)) return left;
            return left + separator + right;
        }

        /// <summary>
        /// Timeout covers GetRequestStream and GetResponse, while ReadWriteTimeout covers reading
        /// and writing the streams, so both are set.
        /// </summary>
        private HttpWebRequest CreateRequest(string url, string method)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = RequestTimeout;
            request.ReadWriteTimeout = RequestTimeout;
            request.Method = method;
            SetHeaders(request.Headers);

            return request;
        }

        /// <summary>
        /// Uses Set rather than Add, so a key in _headers with the same name as the auth header
        /// replaces the token.
        /// </summary>
        private void SetHeaders(NameValueCollection headers)
        {
            if (!String.IsNullOrEmpty(AuthToken))
                headers.Set(HttpHeaders.AuthToken, AuthToken);
            if (_headers != null && _headers.Count > 0)
            {
                foreach (var header in _headers)
                    headers.Set(header.Key, header.Value);
            }
        }

        /// <summary>
        /// Holds the lock for the whole request, including reading the reply, so calls from all
        /// instances run one at a time. Only WebException is caught; other exceptions, such as the
        /// AggregateException that Result raises for a failed task, reach the caller unchanged. If
        /// ProcessError returns, the result is default(T).
        /// </summary>
        private T DoActionWithHttpClient<T>(Func<HttpClient, T> action, bool streaming = false)
        {
            T res = default(T);

            try
            {
                lock (httpClientActionLock)
                {
                    FillHeaders();
                    // Reset on every call, since the shared client keeps this flag from the
                    // previous request.
                    HttpClient.DefaultRequestHeaders.TransferEncodingChunked = streaming;
                    res = action(HttpClient);
                }
            }
            catch (WebException ex)
            {
                ProcessError(ex);
            }
            return res;
        }

        /// <summary>
        /// Builds a fresh request with this instance's headers on each call, so no lock is taken. A
        /// WebException goes to ProcessError, and if that returns the result is default(T).
        /// </summary>
        private T DoActionWithWebRequest<T>(string url, string method, Func<HttpWebRequest, T> action)
        {
            var request = CreateRequest(url, method);
            var result = default(T);
            try
            {
                result = action(request);
            }
            catch (WebException ex)
            {
                ProcessError(ex);
            }
            return result;
        }

        /// <summary>
        /// Only a reply whose content type is exactly application/json is turned into an error from
        /// its body; with no reply or any other type, the original WebException is rethrown.
        /// </summary>
        private static void ProcessError(WebException webEx)
        {
            if (webEx.Response == null || webEx.Response.ContentType != "application/json")
            {
                throw webEx;
            }
            var responseStream = webEx.Response.GetResponseStream();
            if (responseStream == null)
                throw webEx;

            using (var reader = new StreamReader(responseStream))
            {
                var body = JToken.Parse(reader.ReadToEnd());
                ProcessError(body);
            }
        }

        /// <summary>
        /// Returns quietly for null, non-object or error-free bodies, which is how successful
        /// replies pass through. ErrorCode takes precedence over Error when both are present.
        /// </summary>
        private static void ProcessError(JToken token)
        {
            if (token == null)
                return;
            var jobject = token as JObject;
            if (jobject == null) return;
            if (!String.IsNullOrEmpty(jobject.GetValueIgnoreCase<string>("ErrorCode", null)))
                ProcessCodedError(jobject);
            else if (!String.IsNullOrEmpty(jobject.GetValueIgnoreCase<string>("Error", null)))
                ProcessTypedError(jobject);
        }

        /// <summary>
        /// With a handler set, the handler decides whether to throw; if it returns, the calling
        /// method continues as though no error occurred.
        /// </summary>
        private static void ProcessCodedError(JObject jobject)
        {
            if (_errorCodeHandle == null)
                throw new Exception(jobject.GetValueIgnoreCase<string>("Error", null));
            else
                _errorCodeHandle(jobject);
        }

        /// <summary>
        /// Maps the Type field by simple type name to an exception, with InvalidOperationException
        /// as the default, copies the Data object's entries into Exception.Data and throws.
        /// Example: {Error:"x", Type:"ArgumentException"} throws ArgumentException("x");
        /// ArgumentNullException always gets the parameter name "arg".
        /// </summary>
        private static void ProcessTypedError(JObject jobject)
        {
            var msg = jobject.GetValueIgnoreCase<string>("Error", null);
            var type = jobject.GetValueIgnoreCase<string>("Type", null);
            var dataObject = jobject.GetValueIgnoreCase<JObject>("Data", null);
            Dictionary<string, object> data = null;
            if (dataObject != null)
                data = dataObject.ToObject<Dictionary<string, object>>();

            Exception exception;
            if (IsType<ArgumentException>(type))
                exception = new ArgumentException(msg);
            else if (IsType<ArgumentNullException>(type))
                exception = new ArgumentNullException("arg", msg);
            else if (IsType<UnauthorizedAccessException>(type))
                exception = new UnauthorizedAccessException(msg);
            else if (IsType<AuthenticationException>(type))
                exception = new AuthenticationException(msg);
            else if (IsType<CaltaBexException>(type))
                exception = new CaltaBexException(msg);
            else if (IsType<DocumentNotFoundException>(type))
                exception = new DocumentNotFoundException(msg);
            else if (IsType<AccessDeniedException>(type))
                exception = new AccessDeniedException(msg);
            else if (IsType<InformationException>(type))
                exception = new InformationException(msg);
            else
                exception = new InvalidOperationException(msg);

            if (data != null)
            {
                foreach (var item in data)
                {
                    // Nested arrays come out of ToObject as JArray, so they are turned into object
                    // arrays of their element values before going into Exception.Data.
                    var array = item.Value as JArray;
                    exception.Data.Add(item.Key, array != null ? ((JToken) array).Values<object>().ToArray() : item.Value);
                }
            }
            throw exception;
        }

        /// <summary>
        /// Compares against the simple type name only, ignoring case and namespace, so Type
        /// "argumentexception" matches ArgumentException.
        /// </summary>
        private static bool IsType<T>(string type)
        {
            return String.Equals(type, typeof (T).Name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// TypeNameHandling.Auto writes a $type property wherever an object's runtime type differs
        /// from its declared type.
        /// </summary>
        private static string ToJson(object obj)
        {
            var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };
            return JsonConvert.SerializeObject(obj, settings);
        }

        /// <summary>
        /// Matching ignores case; PATCH is built from its name, and any other method throws
        /// NotSupportedException.
        /// </summary>
        private static HttpMethod HttpMethodFromString(string method)
        {
            switch (method.ToUpper())
            {
                case "GET":
                    return HttpMethod.Get;
                case "POST":
                    return HttpMethod.Post;
                case "PUT":
                    return HttpMethod.Put;
                case "DELETE":
                    return HttpMethod.Delete;
                case "PATCH":
                    return new HttpMethod("PATCH");
                default:
                    throw new NotSupportedException(String.Format("Not supported http method: {0}", method));
            }
        }

        /// <summary>
        /// A multipart section built from either a value serialised as JSON or a callback that
        /// writes raw bytes. Each constructor sets exactly one of the two fields, and that choice
        /// decides ContentType, IsBinary and WriteTo.
        /// </summary>
        public class MimePart
        {
            private readonly object _data;
            private readonly Action<Stream> _writeAction;

            public MimePart(object data)
            {
                if (data == null)
                    throw new ArgumentNullException("data");

                _data = data;
            }

            public MimePart(Action<Stream> writeAction)
            {
                if (writeAction == null)
                    throw new ArgumentNullException("writeAction");

                _writeAction = writeAction;
            }

            /// <summary>
            /// application/octet-stream for a callback part, application/json for a data part.
            /// </summary>
            public string ContentType
            {
                get
                {
                    if (_data == null)
                        return "application/octet-stream";

                    return "application/json";
                }
            }

            public bool IsBinary
            {
                get { return _writeAction != null; }
            }

            /// <summary>
            /// JSON is written as text through the writer. A callback writes to the underlying
            /// stream, so the writer is flushed first to keep the headers already written ahead of
            /// the bytes.
            /// </summary>
            public void WriteTo(StreamWriter writer)
            {
                if (_data != null)
                {
                    writer.WriteLine(ToJson(_data));
                    return;
                }
                if (_writeAction != null)
                {
                    writer.Flush();
                    _writeAction(writer.BaseStream);
                    return;
                }
            }
        }
        #endregion
    }

    internal static class PathHelper
    {
        public static string Join(params string[] path)
        {
            return String.Join("/", path.Where(s => !String.IsNullOrEmpty(s)).Select(s => s.TrimEnd('/')).ToArray());
        }
    }
}
