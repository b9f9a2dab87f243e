/*
 * A tiny HTTP server for tests. It finds a free loopback port, starts an HttpListener on it, and
 * serves requests one at a time on a background thread. Each request is passed to the test's
 * callback, whose tuple supplies the status code and a JSON body. Dispose closes the listener,
 * which ends the serving loop.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// Answers HTTP requests on a free loopback port with what the test says, and keeps the
    /// last request's path and query.
    /// </summary>
    sealed class LoopbackHttp : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        readonly Thread _thread;

        public LoopbackHttp(Func<HttpListenerRequest, Tuple<int, string>> answer)
        {
            // FreePort's probe has already released the port by the time the listener binds it
            // here.
            Port = FreePort();
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _listener.Start();
            _thread = new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    // GetContext blocks until a request arrives. Once Dispose closes the listener,
                    // the call throws and the thread returns, and this is how the loop ends.
                    try { ctx = _listener.GetContext(); }
                    catch (Exception) { return; }
                    LastUrl = ctx.Request.Url.PathAndQuery;
                    var reply = answer(ctx.Request);
                    // ContentLength64 is set to the UTF-8 byte count rather than the string
                    // length, since a character such as "é" takes two bytes.
                    var body = Encoding.UTF8.GetBytes(reply.Item2);
                    ctx.Response.StatusCode = reply.Item1;
                    ctx.Response.ContentType = "application/json";
                    ctx.Response.ContentLength64 = body.Length;
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
            }) { IsBackground = true };
            _thread.Start();
        }

        public static int FreePort()
        {
            // Binding to port 0 makes the OS choose an unused port, which is read back and then
            // released.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public int Port { get; }

        /// <summary>
        /// The prefix covers the whole root, so this "/docs" address, like any other path, reaches
        /// the callback.
        /// </summary>
        public string Endpoint => $"http://127.0.0.1:{Port}/docs";

        public string LastUrl { get; private set; }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
