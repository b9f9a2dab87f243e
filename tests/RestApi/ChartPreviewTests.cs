/*
 * Tests the chart preview endpoint against a RunningProgram started for each test. One test posts
 * two chart definitions and checks the size of each returned PNG, and that the preview leaves no
 * stored report behind. The other fills the program with slow render jobs first and expects the
 * preview to answer 202 with a request id.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using CaltaBex.Common;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.RestApi
{
    public sealed class ChartPreviewTests : IDisposable
    {
        readonly RunningProgram _program = new RunningProgram();

        public void Dispose()
        {
            _program.Dispose();
        }

        /// <summary>
        /// Prefixes "/api/" and sends the body as UTF-8 JSON.
        /// </summary>
        HttpResponseMessage Post(string path, string json)
        {
            return _program.Send(HttpMethod.Post, "/api/" + path, new StringContent(json, Encoding.UTF8, "application/json"));
        }

        /// <summary>
        /// Sizes are given in inches: Sales is 2in wide by 1in high, and Costs is 1in by 1.5in.
        /// </summary>
        const string TwoCharts = "{\"Charts\":[" +
            "{\"Name\":\"Sales\",\"Width\":\"2in\",\"Height\":\"1in\",\"Type\":\"Column\",\"ChartValueAxes\":[{\"Axis\":{\"Name\":\"Primary\"}}]}," +
            "{\"Name\":\"Costs\",\"Width\":\"1in\",\"Height\":\"1.5in\",\"Type\":\"Bar\",\"ChartValueAxes\":[{\"Axis\":{\"Name\":\"Primary\"}}]}]," +
            "\"EmbeddedImages\":[]}";

        [Fact]
        public void EachChartGetsAnImageOfItsFrame()
        {
            var response = Post("designtime/chart", TwoCharts);
            Assert.Equal(200, (int)response.StatusCode);
            var images = JArray.Parse(response.Content.ReadAsStringAsync().Result);
            Assert.Equal(new[] { "Sales", "Costs" }, images.Select(i => i.Value<string>("Name")));
            var sizes = images.Select(i =>
            {
                // The image comes as a PNG data URI, so the prefix is cut off before the base64
                // decode.
                var data = Convert.FromBase64String(i.Value<string>("Base64Image").Substring("data:image/png;base64,".Length));
                using (var image = Image.FromStream(new MemoryStream(data)))
                    return image.Width + "x" + image.Height;
            });
            // The sizes work out to 96 pixels per inch: 2in by 1in gives 192x96, and 1in by 1.5in
            // gives 96x144.
            Assert.Equal(new[] { "192x96", "96x144" }, sizes);
            // The report made for the preview is temporary: no report is listed.
            Assert.Empty(_program.Docs.GetCollection<ActiveReports.Server.Documents.Report>().Scan());
        }

        [Fact]
        public void ARenderThatIsLateAnswersWithItsRequestId()
        {
            var report = _program.Docs.GetCollection<ActiveReports.Server.Documents.Report>();
            // A report body of 3000 text boxes, rendered below with one line per page, gives the
            // jobs plenty of work.
            var content = Encoding.UTF8.GetBytes("<Report>" + string.Concat(Enumerable.Range(0, 3000).Select(i => "<TextBox>" + i + "</TextBox>")) + "</Report>");
            var id = report.Add(new ActiveReports.Server.Documents.Report { Name = "long" }, s => s.Write(content, 0, content.Length), null, DocumentStatus.None);
            // Two renders with caching off are started and their request ids kept, so they occupy
            // the program when the preview is sent.
            var busy = Enumerable.Range(0, 2).Select(_ => JObject.Parse(Post("reports/" + id + "/jobs/render", "{\"ExtensionName\":\"image\",\"UseCache\":false,\"ExtensionSettings\":{\"LinesPerPage\":\"1\"}}").Content.ReadAsStringAsync().Result).Value<string>("Id")).ToArray();

            var response = Post("designtime/chart", TwoCharts);
            // While the renders run, the preview answers 202 with a Guid id instead of the images.
            Assert.Equal(202, (int)response.StatusCode);
            Assert.True(Guid.TryParse(JObject.Parse(response.Content.ReadAsStringAsync().Result).Value<string>("Id"), out _));
            // Both render jobs are cancelled by id before the program is disposed.
            foreach (var request in busy)
                Post("reports/jobs/render/" + request + "/cancel", "");
        }
    }
}
