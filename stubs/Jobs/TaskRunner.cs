// Stand-in for the job system's agents and the report renderer: the renderer lays the stored
// report out as plain pages and writes them in the requested format. A report is XML; each
// element's own text is a line, with [@Name] replaced by the parameter's values; LinesPerPage
// lines (10 unless the extension settings say otherwise) make a page. "image" (or "png") gives
// PNG pages, "html" HTML pages, "text" plain text. A report laid out on a page (PageWidth,
// PageHeight and positioned Body/ReportItems, as the chart preview makes) renders to one PNG page
// of that size at 96 dpi: each item is a framed box with its name and bars of the values of the
// first field its expressions read from the report's XML data.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using ActiveReports.Server.Documents;
using ActiveReports.Server.Implementation;
using ActiveReports.Server.Remoting.Runner;
using CaltaBex.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Jobs
{
    internal sealed class TaskRunner
    {
        private const string DocumentsPrefix = "documents/";
        /// <summary>Mono's System.Drawing (libgdiplus over pango) can crash when two agents draw text at once.</summary>
        private static readonly object DrawingLock = new object();
        private readonly IDocumentEngine _store;
        private readonly ConcurrentDictionary<string, Chunk> _cache;

        public TaskRunner(IDocumentEngine store, ConcurrentDictionary<string, Chunk> cache)
        {
            _store = store;
            _cache = cache;
        }

        public Chunk Run(object task, Guid jobId, Action<string, Chunk> publish, CancellationToken cancel)
        {
            var render = task as RenderReportTask;
            if (render != null)
            {
                var layout = LoadReport(render.ReportId, render.ImpersonateRoles);
                if (IsImage(render.Extension) && layout.Element("PageWidth") != null && layout.Element("Body") != null)
                {
                    Chunk page;
                    lock (DrawingLock)
                        page = new Chunk(DrawLayout(layout), "image/png");
                    publish("pages", page);
                    return page;
                }
                var pages = Paginate(layout, render.Parameters, render.ExtensionSettings);
                if (render.PreviewPages > 0)
                    pages = pages.Take(render.PreviewPages).ToList();
                return Write(pages, render.Extension, render.ExtensionSettings, publish, cancel);
            }
            var snapshot = task as SnapshotReportTask;
            if (snapshot != null)
            {
                var pages = Paginate(LoadReport(snapshot.ReportId, null), snapshot.Parameters, null);
                return Keep(jobId, new JObject
                {
                    ["ReportId"] = snapshot.ReportId,
                    ["Parameters"] = JArray.FromObject(snapshot.Parameters),
                    ["Pages"] = JArray.FromObject(pages),
                });
            }
            var data = task as DataSnapshotTask;
            if (data != null)
            {
                return Keep(jobId, new JObject
                {
                    ["ReportId"] = data.ReportId,
                    ["Definition"] = JToken.Parse(data.DataDefinition ?? "null"),
                    ["Parameters"] = JToken.Parse(data.DataParameters ?? "null"),
                });
            }
            var sort = task as DataSnapshotSortTask;
            if (sort != null)
            {
                var sorted = (JObject)Document(sort.DocumentId).DeepClone();
                sorted["SortState"] = JToken.Parse(sort.SortState ?? "null");
                return Keep(jobId, sorted);
            }
            var export = task as ExportDocumentTask;
            if (export != null)
            {
                var pages = (Document(export.DocumentId)["Pages"] ?? new JArray()).ToObject<List<List<string>>>();
                var endPage = export.ExtensionSettings.Get("EndPage", 0);
                if (endPage > 0)
                    pages = pages.Take(endPage).ToList();
                return Write(pages, export.Extension, export.ExtensionSettings, (resource, chunk) => { }, cancel);
            }
            var schema = task as DataSourceSchemaTask;
            if (schema != null)
            {
                using (var connection = DataTasks.Open(schema.Provider, schema.ConnectionString, schema.UserName, schema.Password))
                    return Json(DataTasks.Schema(connection));
            }
            var dataSet = task as DataSetTask;
            if (dataSet != null)
            {
                var query = JObject.Parse(dataSet.Query);
                SharedDataSource source;
                using (var session = _store.OpenSession(Users.LocalAdmin))
                    source = session.GetCollection<SharedDataSource>().Scan().Select(d => d.Value).FirstOrDefault(d => d.Name == query.Value<string>("DataSourceName"));
                if (source == null)
                    throw new DocumentNotFoundException("No data source " + query.Value<string>("DataSourceName"));
                using (var connection = DataTasks.Open(source.Provider, source.ConnectionString, dataSet.UserName, dataSet.Password))
                    return Json(DataTasks.Run(connection, dataSet.Action, query, dataSet.Parameters == null ? null : JArray.Parse(dataSet.Parameters), dataSet.Limit));
            }
            throw new NotSupportedException("No agent runs tasks of type " + task.GetType().Name);
        }

        private static Chunk Json(JObject result)
        {
            return new Chunk(Encoding.UTF8.GetBytes(result.ToString(Formatting.None)), "application/json");
        }

        /// <summary>The snapshot document is kept under the job's id, which the result names.</summary>
        private Chunk Keep(Guid jobId, JObject document)
        {
            var id = jobId.ToString("N");
            _cache[DocumentsPrefix + id] = new Chunk(Encoding.UTF8.GetBytes(document.ToString(Formatting.None)), "application/json");
            var pages = document["Pages"] as JArray;
            var result = new JObject { ["DocumentId"] = id };
            if (pages != null)
                result["PageCount"] = pages.Count;
            return new Chunk(Encoding.UTF8.GetBytes(result.ToString(Formatting.None)), "application/json");
        }

        private JObject Document(string id)
        {
            Chunk document;
            if (string.IsNullOrEmpty(id) || !_cache.TryGetValue(DocumentsPrefix + id, out document))
                throw new DocumentNotFoundException("No rendered document " + id);
            return JObject.Parse(Encoding.UTF8.GetString(document.Data));
        }

        private XElement LoadReport(string reportId, string[] roles)
        {
            var user = roles == null ? Users.LocalAdmin : Users.Create("agent", "agent", null, roles);
            using (var session = _store.OpenSession(user))
            {
                var reports = session.GetCollection<Report>();
                var report = reports.Get(reportId);
                if (report == null)
                    throw new DocumentNotFoundException(Conventions.GetCollectionName<Report>(), reportId);
                using (var content = reports.OpenContentRead(report))
                    return XElement.Load(content);
            }
        }

        private static List<List<string>> Paginate(XElement report, IEnumerable<ReportParameter> parameters, IDictionary<string, string> settings)
        {
            var values = (parameters ?? Enumerable.Empty<ReportParameter>()).ToDictionary(p => p.Name, p => string.Join(", ", p.Values), StringComparer.OrdinalIgnoreCase);
            var lines = report.DescendantsAndSelf()
                .Select(e => string.Concat(e.Nodes().OfType<XText>().Select(t => t.Value)).Trim())
                .Where(line => line.Length > 0)
                .Select(line => values.Aggregate(line, (text, p) => text.Replace("[@" + p.Key + "]", p.Value)))
                .ToList();
            var perPage = Math.Max(1, settings.Get("LinesPerPage", 10));
            var pages = Enumerable.Range(0, (lines.Count + perPage - 1) / perPage).Select(i => lines.Skip(i * perPage).Take(perPage).ToList()).ToList();
            return pages.Count > 0 ? pages : new List<List<string>> { new List<string>() };
        }

        /// <summary>Publishes each page as it is made; the result is the whole document (for images, the first page).</summary>
        private static Chunk Write(List<List<string>> pages, string extension, IDictionary<string, string> settings, Action<string, Chunk> publish, CancellationToken cancel)
        {
            var written = new List<Chunk>();
            foreach (var page in pages)
            {
                cancel.ThrowIfCancellationRequested();
                var chunk = WritePage(page, extension, settings);
                written.Add(chunk);
                publish("pages", chunk);
            }
            if (written[0].ContentType == "image/png")
                return written[0];
            var separator = written[0].ContentType == "text/html" ? "\n" : "\f";
            return new Chunk(Encoding.UTF8.GetBytes(string.Join(separator, written.Select(c => Encoding.UTF8.GetString(c.Data)))), written[0].ContentType);
        }

        private static Chunk WritePage(List<string> lines, string extension, IDictionary<string, string> settings)
        {
            switch ((extension ?? string.Empty).ToLowerInvariant())
            {
                case "html":
                    var body = string.Join("<br/>", lines.Select(l => System.Net.WebUtility.HtmlEncode(l)));
                    return new Chunk(Encoding.UTF8.GetBytes("<html><body><p>" + body + "</p></body></html>"), "text/html");
                case "text":
                    return new Chunk(Encoding.UTF8.GetBytes(string.Join("\n", lines)), "text/plain");
                case "image":
                case "png":
                    if (!string.Equals(settings.Get("ImageType", "PNG"), "PNG", StringComparison.OrdinalIgnoreCase))
                        throw new NotSupportedException("Only PNG images are rendered");
                    lock (DrawingLock)
                        return new Chunk(DrawPage(lines), "image/png");
                default:
                    throw new NotSupportedException("No rendering extension " + extension);
            }
        }

        private static bool IsImage(string extension)
        {
            return string.Equals(extension, "image", StringComparison.OrdinalIgnoreCase) || string.Equals(extension, "png", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Pixels at 96 dpi for "50.8mm", "2in", "5cm" or "144pt".</summary>
        private static float Pixels(XElement length)
        {
            var match = System.Text.RegularExpressions.Regex.Match((string)length ?? "0", @"^\s*([0-9.]+)\s*(in|mm|cm|pt)?\s*$");
            var value = match.Success ? double.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : 0;
            var inches = match.Groups[2].Value == "in" ? value : match.Groups[2].Value == "cm" ? value / 2.54 : match.Groups[2].Value == "pt" ? value / 72 : value / 25.4;
            return (float)(inches * 96);
        }

        private static byte[] DrawLayout(XElement report)
        {
            var rows = report.Descendants("ConnectString").Select(c => (string)c)
                .Where(c => c.StartsWith("xmldata=", StringComparison.OrdinalIgnoreCase))
                .SelectMany(c => XElement.Parse(c.Substring("xmldata=".Length)).Descendants("ENTITY")).ToList();
            using (var bitmap = new Bitmap(Math.Max(1, (int)Pixels(report.Element("PageWidth"))), Math.Max(1, (int)Pixels(report.Element("PageHeight")))))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var font = new Font(FontFamily.GenericSansSerif, 9))
            using (var output = new MemoryStream())
            {
                bitmap.SetResolution(96, 96);
                graphics.Clear(Color.White);
                foreach (var item in report.Element("Body").Element("ReportItems").Elements())
                {
                    var box = new RectangleF(Pixels(item.Element("Left")), Pixels(item.Element("Top")), Pixels(item.Element("Width")), Pixels(item.Element("Height")));
                    graphics.DrawRectangle(Pens.Black, box.X, box.Y, box.Width - 1, box.Height - 1);
                    graphics.DrawString((string)item.Element("Name") ?? string.Empty, font, Brushes.Black, box.X + 2, box.Y + 2);
                    var field = item.Descendants("Value").Select(v => System.Text.RegularExpressions.Regex.Match((string)v, @"Fields!(\w+)\.Value"))
                        .Where(m => m.Success).Select(m => m.Groups[1].Value).FirstOrDefault();
                    var values = field == null ? new List<double>() : rows.Select(r => (double?)r.Element(field) ?? 0).ToList();
                    var max = values.Count == 0 ? 1 : Math.Max(1, values.Max());
                    var barWidth = values.Count == 0 ? 0 : (box.Width - 8) / values.Count;
                    for (var i = 0; i < values.Count; i++)
                    {
                        var height = (float)((box.Height - 24) * values[i] / max);
                        graphics.FillRectangle(Brushes.SteelBlue, box.X + 4 + i * barWidth, box.Bottom - 4 - height, Math.Max(1, barWidth - 2), height);
                    }
                }
                bitmap.Save(output, ImageFormat.Png);
                return output.ToArray();
            }
        }

        /// <summary>A letter-size page at 96 dpi with the page's lines.</summary>
        private static byte[] DrawPage(List<string> lines)
        {
            using (var bitmap = new Bitmap(816, 1056))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var font = new Font(FontFamily.GenericSansSerif, 12))
            using (var output = new MemoryStream())
            {
                graphics.Clear(Color.White);
                for (var i = 0; i < lines.Count; i++)
                    graphics.DrawString(lines[i], font, Brushes.Black, 48, 48 + i * 24);
                bitmap.Save(output, ImageFormat.Png);
                return output.ToArray();
            }
        }
    }
}
