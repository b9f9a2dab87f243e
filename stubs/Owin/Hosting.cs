// Stand-in for Katana's self host (Microsoft.Owin.Hosting.WebApp over HttpListener): serves an
// OWIN pipeline on System.Net.HttpListener.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Owin;

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        /// <summary>Listens on the url (for example http://+:42011/) until the result is disposed.</summary>
        public static IDisposable Start(string url, Action<IAppBuilder> startup)
        {
            var app = new AppBuilder();
            startup(app);
            return new Host(url, app.Build());
        }

        sealed class Host : IDisposable
        {
            readonly HttpListener _listener = new HttpListener();
            readonly Func<IOwinContext, Task> _pipeline;

            public Host(string url, Func<IOwinContext, Task> pipeline)
            {
                _pipeline = pipeline;
                _listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
                _listener.Start();
                _listener.BeginGetContext(OnContext, null);
            }

            void OnContext(IAsyncResult result)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.EndGetContext(result);
                    _listener.BeginGetContext(OnContext, null);
                }
                catch (Exception)
                {
                    return;
                }
                Task.Run(() => Serve(context));
            }

            async Task Serve(HttpListenerContext context)
            {
                var request = new OwinRequest
                {
                    Method = context.Request.HttpMethod,
                    Path = new PathString(Uri.UnescapeDataString(context.Request.Url.AbsolutePath)),
                    Query = ReadableStringCollection.Parse(context.Request.Url.Query),
                    Body = context.Request.InputStream,
                    RemoteIpAddress = context.Request.RemoteEndPoint.Address.ToString(),
                    LocalIpAddress = context.Request.LocalEndPoint.Address.ToString(),
                };
                foreach (var key in context.Request.Headers.AllKeys)
                    request.Headers[key] = context.Request.Headers[key];
                var response = new OwinResponse();
                // Katana's host streams the response to the client as middleware writes it. This
                // stub collects the whole body in memory and sends it only after the pipeline
                // finishes, with Content-Length taken from its size.
                var body = new MemoryStream();
                response.Body = body;
                try
                {
                    await _pipeline(new OwinContext(request, response));
                }
                catch (Exception)
                {
                    response.StatusCode = 500;
                    body.SetLength(0);
                }
                try
                {
                    var output = context.Response;
                    output.StatusCode = response.StatusCode;
                    foreach (var header in response.Headers.Where(h => !h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase) && !h.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)))
                        output.Headers[header.Key] = string.Join(",", header.Value);
                    if (response.ContentType != null) output.ContentType = response.ContentType;
                    var bytes = (response.Body as MemoryStream ?? body).ToArray();
                    output.ContentLength64 = bytes.Length;
                    output.OutputStream.Write(bytes, 0, bytes.Length);
                    output.Close();
                }
                catch (Exception)
                {
                    context.Response.Abort();
                }
            }

            public void Dispose()
            {
                _listener.Close();
            }
        }
    }
}
