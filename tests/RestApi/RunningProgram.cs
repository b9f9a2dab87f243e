using System;
using System.IO;
using System.Net.Http;
using ActiveReports.Server.RestApi;
using CaltaBex.Common;
using DocumentSession = CaltaBex.Client.DocumentSession;

namespace Tests.RestApi
{
    /// <summary>The program started on a free loopback port with its data in a folder of its own.</summary>
    sealed class RunningProgram : IDisposable
    {
        static readonly HttpClient Http = new HttpClient();

        public RunningProgram(Func<string, string[]> options = null)
        {
            Folder = Path.Combine(Path.GetTempPath(), "program-" + Guid.NewGuid().ToString("N"));
            var port = LoopbackHttp.FreePort();
            Url = "http://127.0.0.1:" + port;
            var args = new[] { "--port", port.ToString(), "--data", Path.Combine(Folder, "data") };
            Program = Program.Start(options == null ? args : Combine(args, options(Folder)));
        }

        static string[] Combine(string[] first, string[] second)
        {
            var all = new string[first.Length + second.Length];
            first.CopyTo(all, 0);
            second.CopyTo(all, first.Length);
            return all;
        }

        public string Folder { get; }
        public string Url { get; }
        public Program Program { get; }

        /// <summary>The store's client, as the local administrator.</summary>
        public DocumentSession Docs => new DocumentSession(null, Url + "/docs", Users.LocalAdmin.Name);

        /// <summary>A request as the local administrator; the path is below the program's address.</summary>
        public HttpResponseMessage Send(HttpMethod method, string path, HttpContent content = null)
        {
            var request = new HttpRequestMessage(method, Url + path) { Content = content };
            request.Headers.Add("AuthToken", Users.LocalAdmin.Name);
            return Http.SendAsync(request).Result;
        }

        public void Dispose()
        {
            Program.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}
