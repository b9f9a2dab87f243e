/*
 * Sends HTTP requests to a JSON document service and turns its JSON error replies into exceptions.
 * Most calls build a URL with BuildUrl and run inside DoActionWithHttpClient. That method locks
 * one static HttpClient shared by every instance, resets its default headers from this instance's
 * token and headers, and blocks on each async call. Multipart uploads instead use a fresh
 * HttpWebRequest from CreateRequest and stream their parts through SendMultipart. Error bodies go
 * to ProcessError, which passes objects carrying ErrorCode to a static handler shared by all
 * instances, or maps an Error/Type pair onto an exception and throws it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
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
        internal const string DefaultEndpoint = "http://localhost:42011/api";
        /// <summary>
        /// 30 × 60 × 1000 ms is 30 minutes; the same value sets the HttpClient timeout and both
        /// HttpWebRequest timeouts.
        /// </summary>
        private const int RequestTimeout = 30 * 60 * 1000;
        private readonly IDictionary<string, string> _headers;
        /// <summary>
        /// Static, so the last non-null handle given to any constructor applies to every instance's
        /// coded errors.
        /// </summary>
        private static Action<JObject> _errorCodeHandle;
        /// <summary>
        /// Guards the shared HttpClient, whose default headers are rewritten before each request.
        /// </summary>
        private static object httpClientActionLock = new object();
        private static readonly HttpClient HttpClient;

        /// <summary>
        /// Looks up the endpoint in the named configuration connection string, "storage" when no
        /// name is given. It falls back to DefaultEndpoint when that entry is missing or empty.
        /// </summary>
        public static RestClient Create(Action<JObject> handle, string authToken, string connectionName = null, IDictionary<string, string> headers = null, string[] queryParameters = null)
        {
            if (string.IsNullOrEmpty(connectionName))
                connectionName = "storage";

            var endpoint = DefaultEndpoint;
            var connection = ConfigurationManager.ConnectionStrings[connectionName];
            if (connection != null && !string.IsNullOrEmpty(connection.ConnectionString))
                endpoint = connection.ConnectionString;

            return new RestClient(handle, endpoint, authToken, headers, queryParameters);
        }

        public RestClient(Action<JObject> handle, string endpoint, string authToken, IDictionary<string, string> headers = null, string[] queryParameters = null)
        {
            _headers = headers;
            endpoint = !string.IsNullOrEmpty(endpoint) ? endpoint : DefaultEndpoint;

            // A null handle leaves the previously registered static handler in place rather than
            // clearing it.
            if (handle != null)
                _errorCodeHandle = handle;

            Endpoint = endpoint;
            AuthToken = authToken;
            QueryParameters = queryParameters;
        }

        private void FillHeaders()
        {
            // The client is shared, so headers left by another instance's last call must be
            // removed first; without this, Add would also duplicate values across calls.
            HttpClient.DefaultRequestHeaders.Clear();

            if (!string.IsNullOrEmpty(AuthToken))
            {
                HttpClient.DefaultRequestHeaders.Add(HttpHeaders.AuthToken, AuthToken);
            }

            if (_headers != null && _headers.Count > 0)
            {
                foreach (var header in _headers)
                {
                    HttpClient.DefaultRequestHeaders.Add(header.Key, header.Value);
                }
            }
        }

        public void Dispose()
        {
        }

        public string Endpoint { get; set; }

        public string AuthToken { get; set; }

        public string[] QueryParameters { get; set; }

        /// <summary>
        /// Returns the raw body bytes. If the error body lacks both ErrorCode and Error, or the
        /// handler returns without throwing, the error body's bytes are returned as the result.
        /// </summary>
        public byte[] Download(string path, string query = null)
        {
            return DoActionWithHttpClient(client =>
            {
                var url = BuildUrl(path, query);
                var response = client.GetAsync(url).Result;
                if (!response.IsSuccessStatusCode)
                {
                    // An error reply is parsed as JSON, so a non-JSON error body makes
                    // JToken.Parse throw instead.
                    var result = JToken.Parse(response.Content.ReadAsStringAsync().Result);
                    ProcessError(result);
                }

                return response.Content.ReadAsByteArrayAsync().Result;
            });
        }

        public JToken Get(string path, string query = null)
        {
            return DoActionWithHttpClient(client =>
            {
                var url = BuildUrl(path, query);
                var response = client.GetAsync(url).Result;
                if (!response.IsSuccessStatusCode)
                {
                    var result = JToken.Parse(response.Content.ReadAsStringAsync().Result);
                    ProcessError(result);
                }

                return JToken.Parse(response.Content.ReadAsStringAsync().Result);
            });
        }

        /// <summary>
        /// Returns the body as a stream, reading any JSON reply in full first to check it for an
        /// error object.
        /// </summary>
        public Stream GetStream(string path, string query = null)
        {
            return DoActionWithHttpClient(client =>
            {
                var url = BuildUrl(path, query);
                var response = client.GetAsync(url).Result;
                var stream = response.Content.ReadAsStreamAsync().Result;

                //content type of error is json
                var contentType = response.Content.Headers.ContentType;
                if (contentType != null && contentType.MediaType == "application/json")
                {
                    // The network stream can be read only once, so the JSON is copied into memory
                    // where it can be parsed and then rewound for the caller.
                    var bufferStream = new MemoryStream();
                    stream.CopyTo(bufferStream);
                    stream.Close();
                    bufferStream.Seek(0, SeekOrigin.Begin);
                    var reader = new StreamReader(bufferStream);
                    ProcessError(JToken.Parse(reader.ReadToEnd()));
                    // Reached only when ProcessError did not throw, so the caller receives the
                    // same JSON from its start.
                    bufferStream.Seek(0, SeekOrigin.Begin);
                    stream = bufferStream;
                }
                // Any other failed reply, such as an HTML error page, is not the content.
                response.EnsureSuccessStatusCode();

                return stream;
            });
        }

        public Stream PostAndReadStream(string path, object data, string query = null)
        {
            return DoActionWithHttpClient(client =>
            {
                var url = BuildUrl(path, query);
                // A byte[] is sent unchanged, and anything else is serialized to JSON with ToJson;
                // the request carries no Content-Type header.
                var buff = data is byte[] ? (byte[])data : Encoding.UTF8.GetBytes(ToJson(data));

                var res = client.SendAsync(new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new ByteArrayContent(buff)
                }).Result;

                if (!res.IsSuccessStatusCode)
                {
                    var tok = JToken.Parse(res.Content.ReadAsStringAsync().Result);
                    ProcessError(tok);
                }

                // The returned stream is the caller's to read and close.
                return res.Content.ReadAsStreamAsync().Result;
            });
        }

        public JToken PostStream(string path, Stream stream, string query = null)
        {
            return SendStream(path, "POST", stream, query);
        }

        public JToken PutStream(string path, Stream stream, string query = null)
        {
            return SendStream(path, "PUT", stream, query);
        }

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
        /// With the default null data, ToJson yields the text "null", which becomes the request
        /// body.
        /// </summary>
        public JToken Delete(string path, object data = null, string query = null)
        {
            return Send("DELETE", path, data, query);
        }

        public JToken PostMultipart(string path, params MimePart[] parts)
        {
            // No query argument here, but BuildUrl still appends any QueryParameters.
            var url = BuildUrl(path);

            return DoActionWithWebRequest(url, "POST", request =>
                SendMultipart(request, parts));
        }

        public JToken PutMultipart(string path, string query = null, params MimePart[] parts)
        {
            var url = BuildUrl(path, query);

            return DoActionWithWebRequest(url, "PUT", request =>
                SendMultipart(request, parts));
        }

        /// <summary>
        /// Shared body for POST, PUT, PATCH and DELETE. The body is raw bytes or ToJson output, and
        /// the reply is parsed as JSON.
        /// </summary>
        private JToken Send(string method, string path, object data, string query = null, string contentType = null)
        {
            return DoActionWithHttpClient(client =>
            {
                var url = BuildUrl(path, query);

                var buff = data is byte[] ? (byte[])data : Encoding.UTF8.GetBytes(ToJson(data));

                var content = new ByteArrayContent(buff);

                // With no contentType the content carries no Content-Type header at all.
                if(contentType != null)
                    content.Headers.ContentType = new MediaTypeHeaderValue(contentType);

                var req = new HttpRequestMessage(HttpMethodFromString(method), url)
                {
                    Content = content
                };

                var res = client.SendAsync(req).Result;

                // The body is read before the status check so one string serves both error parsing
                // and the normal result.
                var responseText = res.Content.ReadAsStringAsync().Result;

                if (!res.IsSuccessStatusCode)
                {
                    var tok = JToken.Parse(responseText);
                    ProcessError(tok);
                }

                // An empty success body becomes an empty JObject, so callers never get null for
                // it.
                if (string.IsNullOrEmpty(responseText))
                    return new JObject();

                return JToken.Parse(responseText);
            });
        }

        /// <summary>
        /// Same reply handling as Send, but the body is copied from the caller's stream.
        /// </summary>
        private JToken SendStream(string path, string method, Stream stream, string query = null)
        {
            return DoActionWithHttpClient(client =>
            {
                var url = BuildUrl(path, query);

                var res = client.SendAsync(new HttpRequestMessage(HttpMethodFromString(method), url)
                {
                    Content = new StreamContent(stream),
                }).Result;

                var content = res.Content.ReadAsStringAsync().Result;

                if (!res.IsSuccessStatusCode)
                {
                    var tok = JToken.Parse(content);
                    ProcessError(tok);
                }

                if (string.IsNullOrEmpty(content))
                    return new JObject();

                return JToken.Parse(content);
            }, streaming: true);
        }

        private static JToken SendMultipart(HttpWebRequest request, params MimePart[] parts)
        {
            // A GUID-based boundary keeps the delimiter from appearing inside part content.
            var randomBoundaryString = string.Concat("---------------------------", Guid.NewGuid());
            // Turning off buffering and sending chunked lets large binary parts go straight to the
            // network instead of being held in memory first.
            request.AllowWriteStreamBuffering = false;
            request.SendChunked = true;
            request.ContentType = @"multipart/related; type=""application/json""; boundary=" + randomBoundaryString;

            using (var stream = request.GetRequestStream())
            using (var writer = new StreamWriter(stream, Encoding.UTF8))
            {
                // Multipart framing needs CRLF line ends whatever the platform's default newline
                // is.
                writer.NewLine = "\r\n";
                writer.WriteLine();

                foreach (var part in parts)
                {
                    writer.WriteLine("--" + randomBoundaryString);
                    writer.WriteLine("Content-Type: {0}", part.ContentType);
                    // Only stream-backed parts are marked binary; JSON parts are plain text.
                    if (part.IsBinary) writer.WriteLine("Content-Transfer-Encoding: binary");
                    writer.WriteLine();

                    part.WriteTo(writer);

                    writer.WriteLine();
                }

                // The trailing "--" marks the closing boundary after the last part.
                writer.WriteLine("--" + randomBoundaryString + "--");
            }

            // A non-success status makes GetResponse throw WebException, which
            // DoActionWithWebRequest passes to ProcessError(WebException).
            using (var response = request.GetResponse())
            using (var responseStream = response.GetResponseStream())
            using (var responseReader = new StreamReader(responseStream))
            {
                var responseString = responseReader.ReadToEnd();

                var res = !string.IsNullOrWhiteSpace(responseString)
                    ? JToken.Parse(responseString)
                    : new JObject();

                // Checked even on success, so a 2xx reply whose object carries ErrorCode or Error
                // still raises or reaches the handler.
                ProcessError(res);

                return res;
            }
        }

        private string BuildUrl(string path, string query = null)
        {
            var uri = PathHelper.Join(Endpoint, path);

            var queryString = QueryParameters != null
                ? QueryStringBuilder.BuildQuery(QueryParameters)
                : string.Empty;
            // When both query and the built string are empty, the inner ConcatStrings returns an
            // empty value and the outer returns uri with no "?".
            uri = ConcatStrings(uri, "?", ConcatStrings(query, "&", queryString));
            return uri;
        }

        /// <summary>
        /// Joins with the separator only when both sides are non-empty; otherwise it returns
        /// whichever side is set, which may itself be null or empty.
        /// </summary>
        private static string ConcatStrings(string left, string separator, string right)
        {
            if (string.IsNullOrEmpty(left))
                return right;
            if (string.IsNullOrEmpty(right))
                return left;

            return left + separator + right;
        }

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
        /// Set replaces any existing header value, so a name repeated in _headers keeps only its
        /// last value.
        /// </summary>
        private void SetHeaders(NameValueCollection headers)
        {
            if (!string.IsNullOrEmpty(AuthToken))
                headers.Set(HttpHeaders.AuthToken, AuthToken);

            if (_headers != null && _headers.Count > 0)
            {
                foreach (var header in _headers)
                {
                    headers.Set(header.Key, header.Value);
                }
            }
        }

        /// <summary>
        /// The lock covers header setup and the whole request, so concurrent calls from instances
        /// with different tokens cannot mix headers on the shared client.
        /// </summary>
        private T DoActionWithHttpClient<T>(Func<HttpClient, T> action, bool streaming = false)
        {
            T actionResult = default(T);

            try
            {
                lock (httpClientActionLock)
                {
                    FillHeaders();
                    // Assigned after FillHeaders because Clear would otherwise reset it.
                    // Non-streaming calls also set it to false explicitly.
                    HttpClient.DefaultRequestHeaders.TransferEncodingChunked = streaming;
                    actionResult = action(HttpClient);
                }
            }
            catch (WebException webEx)
            {
                ProcessError(webEx);
            }

            // If the error processing did not throw, the result stays default(T), which is null
            // for the reference types used here.
            return actionResult;
        }

        private T DoActionWithWebRequest<T>(string url, string method, Func<HttpWebRequest, T> action)
        {
            var request = CreateRequest(url, method);

            T actionResult = default(T);

            try
            {
                actionResult = action(request);
            }
            catch (WebException webEx)
            {
                ProcessError(webEx);
            }

            return actionResult;
        }

        private static void ProcessError(WebException webEx)
        {
            // Only a reply whose Content-Type is exactly "application/json" is parsed. Any other
            // error, including one with no response, is rethrown.
            if (webEx.Response == null || webEx.Response.ContentType != "application/json")
                throw webEx;

            var res = webEx.Response.GetResponseStream();

            if (res == null)
                throw webEx;

            using (var sr = new StreamReader(res))
            {
                var content = sr.ReadToEnd();

                var tok = JToken.Parse(content);
                ProcessError(tok);
            }
        }

        /// <summary>
        /// Tokens that are not JSON objects, such as arrays or plain values, are ignored. For an
        /// object, ErrorCode takes precedence over Error, and an object with neither key raises
        /// nothing.
        /// </summary>
        private static void ProcessError(JToken token)
        {
            if (token == null)
                return;

            var jobject = token as JObject;

            if (jobject == null)
                return;

            var errorCode = jobject.GetValueIgnoreCase<string>("ErrorCode");

            if (!string.IsNullOrEmpty(errorCode))
                ProcessCodedError(jobject);
            else if (!string.IsNullOrEmpty(jobject.GetValueIgnoreCase<string>("Error")))
                ProcessTypedError(jobject);
        }

        private static void ProcessCodedError(JObject jobject)
        {
            // Without a registered handler, a coded error becomes a plain Exception whose message
            // is the Error value.
            if (_errorCodeHandle == null)
            {
                var error = jobject.GetValueIgnoreCase<string>("Error");
                throw new Exception(error);
            }
            _errorCodeHandle(jobject);
        }

        /// <summary>
        /// Maps the Type value onto a known exception by short name. For example,
        /// "documentnotfoundexception" gives DocumentNotFoundException, while a full name such as
        /// "System.ArgumentException" matches no branch and gives InvalidOperationException.
        /// </summary>
        private static void ProcessTypedError(JObject jobject)
        {
            var error = jobject.GetValueIgnoreCase<string>("Error");
            var type = jobject.GetValueIgnoreCase<string>("Type");
            var data = jobject.GetValueIgnoreCase<JObject>("Data");

            Dictionary<string, object> extendData = null;
            if (data != null)
            {
                extendData = data.ToObject<Dictionary<string, object>>();
            }

            Exception ex;

            if (IsType<ArgumentException>(type))
            {
                ex = new ArgumentException(error);
            }
            else if (IsType<ArgumentNullException>(type))
            {
                // The parameter name "arg" is fixed, and the server's text becomes the message.
                ex = new ArgumentNullException("arg", error);
            }
            else if (IsType<UnauthorizedAccessException>(type))
            {
                ex = new UnauthorizedAccessException(error);
            }
            else if (IsType<AuthenticationException>(type))
            {
                ex = new AuthenticationException(error);
            }
            else if (IsType<CaltaBexException>(type))
            {
                ex = new CaltaBexException(error);
            }
            else if (IsType<DocumentNotFoundException>(type))
            {
                ex = new DocumentNotFoundException(error);
            }
            else if (IsType<AccessDeniedException>(type))
            {
                ex = new AccessDeniedException(error);
            }
            else if (IsType<InformationException>(type))
            {
                ex = new InformationException(error);
            }
            else
            {
                ex = new InvalidOperationException(error);
            }

            if (extendData != null)
            {
                foreach (var kvp in extendData)
                {
                    // JSON arrays become object[] so ex.Data does not hold Json.NET array types;
                    // other values are stored as deserialized.
                    var arr = kvp.Value as JArray;

                    ex.Data.Add(kvp.Key, arr == null ? kvp.Value : arr.ToObject<object[]>());
                }
            }

            throw ex;
        }

        private static bool IsType<T>(string type)
        {
            // Compares against the type's short Name, ignoring case, so namespaces in the server's
            // Type value prevent a match.
            return string.Equals(type, typeof(T).Name, StringComparison.OrdinalIgnoreCase);
        }

        private static string ToJson(object obj)
        {
            // TypeNameHandling.Auto adds "$type" only where a value's runtime type differs from
            // its declared type, such as an object-typed property holding a derived class.
            var jsonSerializerSettings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto
            };

            return JsonConvert.SerializeObject(obj, jsonSerializerSettings);
        }

        private static HttpMethod HttpMethodFromString(string method)
        {
            // The match ignores case, so "post" and "POST" give the same method; any other verb
            // throws NotSupportedException.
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
                    // PATCH has no predefined HttpMethod here, so a new instance is built from the
                    // verb text.
                    return new HttpMethod("PATCH");
            }

            throw new NotSupportedException(string.Format("Not supported http method: {0}", method));
        }

        static RestClient()
        {
            // Gzip and deflate replies are decompressed by the handler before any content is read.
            var handler = new HttpClientHandler()
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            };

            HttpClient = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromMilliseconds(RequestTimeout)
            };
        }

        /// <summary>
        /// Holds exactly one of a JSON object or a stream writer, since each constructor sets only
        /// its own field and rejects null.
        /// </summary>
        public class MimePart
        {
            private readonly object _data;
            private readonly Action<Stream> _writeAction;

            public MimePart(object data)
            {
                if (data == null) throw new ArgumentNullException("data");
                _data = data;
            }

            public MimePart(Action<Stream> writeAction)
            {
                if (writeAction == null) throw new ArgumentNullException("writeAction");
                _writeAction = writeAction;
            }

            /// <summary>
            /// Derived from which constructor was used: object parts are JSON, and writer parts are
            /// octet-stream.
            /// </summary>
            public string ContentType
            {
                get
                {
                    if (_data != null)
                        return "application/json";

                    return "application/octet-stream";
                }
            }

            public bool IsBinary
            {
                get { return null != _writeAction; }
            }

            public void WriteTo(StreamWriter writer)
            {
                if (_data != null)
                {
                    writer.WriteLine(ToJson(_data));
                }
                else
                {
                    if (_writeAction != null)
                    {
                        // Flushing first puts the part headers, still buffered in the
                        // StreamWriter, onto the wire ahead of the raw bytes the action writes to
                        // BaseStream.
                        writer.Flush();
                        _writeAction(writer.BaseStream);
                    }
                }
            }
        }
    }
}
