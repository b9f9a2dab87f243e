/*
 * Exercises the report job routes of a running program over HTTP. Each test stores report
 * documents through the program's document collection, then starts render, snapshot, data, sort or
 * export jobs and checks status codes, media types and bodies. Send sends a request through
 * RunningProgram and returns its status code, media type and body bytes as one tuple. Text and
 * Json read that body as UTF-8 text or as a JSON object.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using ActiveReports.Server.Documents;
using CaltaBex.Common;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.RestApi
{
    public sealed class ReportJobsTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets a program with an empty data
        /// folder, and Dispose stops it.
        /// </summary>
        readonly RunningProgram _program = new RunningProgram();
        readonly IDocumentCollection<Report> _reports;

        public ReportJobsTests()
        {
            // The typed collection that AddReport writes into, reached through the program's
            // document client.
            _reports = _program.Docs.GetCollection<Report>();
        }

        public void Dispose()
        {
            _program.Dispose();
        }

        string AddReport(int lines, ReportType type = ReportType.PageReport, string master = null)
        {
            var xml = new StringBuilder("<Report>");
            for (var i = 1; i <= lines; i++)
                xml.Append("<TextBox>Line ").Append(i).Append(" for [@Who]</TextBox>");
            var content = Encoding.UTF8.GetBytes(xml.Append("</Report>").ToString());
            return _reports.Add(new Report { Name = "r" + lines, Type = type, MasterReportId = master }, s => s.Write(content, 0, content.Length), null, DocumentStatus.None);
        }

        Tuple<int, string, byte[]> Send(HttpMethod method, string path, string json = null)
        {
            // A path that starts with "/" is sent unchanged, as the export Link is. Any other path
            // is placed under /api/reports/. A null json sends no body, and a response with no
            // Content-Type gives a null media type.
            var response = _program.Send(method, path.StartsWith("/") ? path : "/api/reports/" + path, json == null ? null : new StringContent(json, Encoding.UTF8, "application/json"));
            var bytes = response.Content.ReadAsByteArrayAsync().Result;
            return Tuple.Create((int)response.StatusCode, response.Content.Headers.ContentType == null ? null : response.Content.Headers.ContentType.MediaType, bytes);
        }

        static string Text(Tuple<int, string, byte[]> response)
        {
            return Encoding.UTF8.GetString(response.Item3);
        }

        static JObject Json(Tuple<int, string, byte[]> response)
        {
            return JObject.Parse(Text(response));
        }

        [Fact]
        public void RenderingPublishesPagesAndTheResult()
        {
            var id = AddReport(5);
            // Without a Timeout in the body the job starts in the background and answers 202 with
            // an Id to poll. The settings ask for two lines per page and give Who the value Ann.
            var started = Send(HttpMethod.Post, id + "/jobs/render", "{\"ExtensionName\":\"html\",\"ExtensionSettings\":{\"LinesPerPage\":\"2\"},\"ReportParameters\":[{\"Name\":\"Who\",\"Values\":[\"Ann\"]}]}");
            Assert.Equal(202, started.Item1);
            var request = Json(started).Value<string>("Id");

            // The timeout query makes the GET wait for the finished result. Five lines at two per
            // page make three pages (2, 2 and 1 lines), which the next assert counts as three
            // newline-separated parts.
            var whole = Send(HttpMethod.Get, "jobs/render/" + request + "?timeout=20000");
            Assert.Equal("text/html", whole.Item2);
            Assert.Equal(3, Text(whole).Split('\n').Length);
            // The availability record is read three times, so it must keep reporting 3 chunks and
            // Complete after the job has ended.
            foreach (var poll in Enumerable.Range(1, 3))
            {
                var available = Send(HttpMethod.Get, "jobs/render/" + request + "/pages/available");
                Assert.Equal(new object[] { 200, 3, true }, new object[] { available.Item1, Json(available).Value<int>("AvailableChunks"), Json(available).Value<bool>("Complete") });
            }
            Assert.Contains("Line 3 for Ann<br/>Line 4 for Ann", Text(Send(HttpMethod.Get, "jobs/render/" + request + "/pages/2")));
            Assert.Equal(404, Send(HttpMethod.Get, "jobs/render/" + request + "/pages/9").Item1);
            var delayed = Send(HttpMethod.Get, "jobs/render/" + request + "/pages/1/delayedcontent");
            // The delayed content of page 1 exists but is empty.
            Assert.Equal(new object[] { 200, 0 }, new object[] { delayed.Item1, delayed.Item3.Length });

            // With a Timeout in the body the POST waits and answers with the rendered image
            // itself. The first four bytes are the PNG signature.
            var image = Send(HttpMethod.Post, id + "/jobs/render", "{\"ExtensionName\":\"image\",\"Timeout\":20000}");
            Assert.Equal("image/png", image.Item2);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, image.Item3.Take(4));
        }

        [Fact]
        public void AChangedReportRendersFromItsNewContent()
        {
            var id = AddReport(1);
            // No parameter is supplied, so [@Who] stays in the text output as written.
            Assert.Equal("Line 1 for [@Who]", Text(Send(HttpMethod.Post, id + "/jobs/render", "{\"ExtensionName\":\"text\",\"Timeout\":20000}")));
            // Replaces the stored content through the document store's own route, which is why the
            // program is called directly and the path is not placed under /api/reports/.
            Assert.True(_program.Send(HttpMethod.Put, "/docs/reports/" + id + "/content", new StringContent("<Report><TextBox>Changed</TextBox></Report>")).IsSuccessStatusCode);
            Assert.Equal("Changed", Text(Send(HttpMethod.Post, id + "/jobs/render", "{\"ExtensionName\":\"text\",\"Timeout\":20000}")));
        }

        [Fact]
        public void RenderingIsCancelledThroughBothRoutes()
        {
            // Three hundred lines at one line per page give a 300-page image job for each cancel
            // route to stop.
            var id = AddReport(300);
            foreach (var cancel in new Func<string, Tuple<int, string, byte[]>>[]
            {
                request => Send(HttpMethod.Post, "jobs/render/" + request + "/cancel"),
                request => Send(HttpMethod.Delete, "jobs/render/" + request),
            })
            {
                var request = Json(Send(HttpMethod.Post, id + "/jobs/render", "{\"ExtensionName\":\"image\",\"UseCache\":false,\"ExtensionSettings\":{\"LinesPerPage\":\"1\"}}")).Value<string>("Id");
                // Any status below 300 counts as the cancel being accepted. Waiting on the job
                // afterwards must answer 410 and its availability must show Cancelled.
                Assert.True(cancel(request).Item1 < 300);
                Assert.Equal(410, Send(HttpMethod.Get, "jobs/render/" + request + "?timeout=20000").Item1);
                Assert.True(Json(Send(HttpMethod.Get, "jobs/render/" + request + "/pages/available")).Value<bool>("Cancelled"));
            }
            // Deleting a job id that was never issued answers 404.
            Assert.Equal(404, Send(HttpMethod.Delete, "jobs/render/" + Guid.NewGuid()).Item1);
        }

        [Fact]
        public void SnapshotsAreMadeOnlyForTheSupportedEngineAndAnExistingMaster()
        {
            var id = AddReport(25);
            // Twenty-five lines give a three-page snapshot document.
            var snapshot = Json(Send(HttpMethod.Post, id + "/jobs/snapshot", "{\"Timeout\":20000}"));
            Assert.Equal(3, snapshot.Value<int>("PageCount"));
            Assert.NotEmpty(snapshot.Value<string>("DocumentId"));

            // A SectionReport cannot be snapshotted and answers 400.
            var section = Send(HttpMethod.Post, AddReport(1, ReportType.SectionReport) + "/jobs/snapshot", "{}");
            Assert.Equal(400, section.Item1);
            // A master id that names no stored report gives 400 with the error code
            // MasterReportNotFound.
            var orphan = Send(HttpMethod.Post, AddReport(1, ReportType.PageReport, "000000000000000000000000") + "/jobs/snapshots", "{}");
            Assert.Equal(new object[] { 400, "MasterReportNotFound" }, new object[] { orphan.Item1, Json(orphan).Value<string>("ErrorCode") });
        }

        [Fact]
        public void DataSnapshotsAreMadeAndSorted()
        {
            var id = AddReport(1);
            // The data job runs in the background. Its result, fetched with a timeout, names the
            // document that holds the data.
            var started = Json(Send(HttpMethod.Post, id + "/jobs/data", "{\"Definition\":{\"DataSets\":[\"Orders\"]},\"Parameters\":[{\"Name\":\"Year\",\"Value\":2020}]}"));
            var data = Json(Send(HttpMethod.Get, "jobs/data/" + started.Value<string>("Id") + "?timeout=20000"));
            // Sorting the Amount field in descending order on data set 0 produces a new document
            // id rather than rewriting the old one.
            var sorted = Json(Send(HttpMethod.Post, id + "/jobs/datasort", "{\"Timeout\":20000,\"DocumentId\":\"" + data.Value<string>("DocumentId") + "\",\"SortState\":{\"0\":{\"Amount\":{\"Expression\":\"=Fields!Amount.Value\",\"Direction\":\"Descending\"}}}}"));
            Assert.NotEqual(data.Value<string>("DocumentId"), sorted.Value<string>("DocumentId"));
            // A request with no DocumentId answers 400, and a DocumentId that is not found answers
            // 500.
            Assert.Equal(400, Send(HttpMethod.Post, id + "/jobs/datasort", "{\"SortState\":{}}").Item1);
            Assert.Equal(500, Send(HttpMethod.Post, id + "/jobs/datasort", "{\"Timeout\":20000,\"DocumentId\":\"nothing\",\"SortState\":{}}").Item1);
        }

        [Fact]
        public void ExportAnswersWithALinkToThePreviewPages()
        {
            var id = AddReport(150);
            var snapshot = Json(Send(HttpMethod.Post, id + "/jobs/snapshot", "{\"Timeout\":20000}")).Value<string>("DocumentId");
            // The export answers with a Link, an absolute path that Send passes on unchanged.
            var export = Send(HttpMethod.Post, id + "/jobs/export", "{\"Timeout\":20000,\"ExtensionName\":\"text\",\"DocumentId\":\"" + snapshot + "\",\"ExtensionSettings\":{\"UsePreviewPages\":\"true\"}}");
            var link = Json(export).Value<string>("Link");
            var exported = Send(HttpMethod.Get, link);
            Assert.Equal("text/plain", exported.Item2);
            // Splitting on form feeds gives 11 pieces, so the text holds 10 page breaks.
            Assert.Equal(11, Text(exported).Split('\f').Length);
            // The legacy exportRequests route, given the same snapshot and settings, must hand
            // back the same link.
            Assert.Equal(link, Json(Send(HttpMethod.Post, id + "/exportRequests", "{\"Timeout\":20000,\"ExtensionName\":\"text\",\"DocumentId\":\"" + snapshot + "\",\"ExtensionSettings\":{\"UsePreviewPages\":\"true\"}}")).Value<string>("Link"));
        }

        [Fact]
        public void VersionOneAndLegacyRoutesReachTheSameJobs()
        {
            var id = AddReport(4);
            var request = Json(Send(HttpMethod.Post, id + "/renderingRequests", "{\"ExtensionName\":\"text\",\"ExtensionSettings\":{\"LinesPerPage\":\"2\"}}")).Value<string>("Id");
            // Text output puts newlines between lines and form feeds between pages. Four lines at
            // two per page give two pages.
            Assert.Equal("Line 1 for [@Who]\nLine 2 for [@Who]\fLine 3 for [@Who]\nLine 4 for [@Who]", Text(Send(HttpMethod.Get, "renderingRequests/" + request + "?timeout=20000")));
            Assert.Equal(2, Json(Send(HttpMethod.Get, "rendering/" + request + "/pages")).Value<int>("AvailableChunks"));
            Assert.Equal("Line 3 for [@Who]\nLine 4 for [@Who]", Text(Send(HttpMethod.Get, "rendering/" + request + "/page/2")));
            Assert.Equal(200, Send(HttpMethod.Delete, "renderingRequests/" + request).Item1);
        }

        [Fact]
        public void UnknownReportsAndMissingSettingsAreRefused()
        {
            Assert.Equal(404, Send(HttpMethod.Post, "000000000000000000000000/jobs/render", "{\"ExtensionName\":\"html\"}").Item1);
            // An empty body is refused with 400, and the error JSON names the exception type.
            var missing = Send(HttpMethod.Post, AddReport(1) + "/jobs/render", "");
            Assert.Equal(400, missing.Item1);
            Assert.Equal("InvalidRequestException", Json(missing).Value<string>("Type"));
            // An export with no DocumentId is refused.
            Assert.Equal(400, Send(HttpMethod.Post, AddReport(1) + "/jobs/export", "{\"ExtensionName\":\"text\"}").Item1);
        }
    }
}
