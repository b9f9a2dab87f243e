/*
 * Turns a JSON description of one or more charts into PNG previews. The charts are laid side by
 * side in one throwaway page report, backed by generated XML sample data, stored as a temporary
 * report and rendered by a background job. The resulting single image is cut back into one picture
 * per chart. Data flows from LoadChartsInfo through PrepareChartsReport and SaveReportToServer to
 * RenderCharts and CheckRenderResult. The ChartFrame rectangles recorded while laying out the page
 * are what SplitImageToFrames later uses to find each chart in the rendered image. If the job is
 * not finished within the wait, the client gets 202 Accepted with the job id instead of images.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using ActiveReports.Server.Documents;
using ActiveReports.Server.Implementation;
using ActiveReports.Server.Journal;
using ActiveReports.Server.Misc;
using ActiveReports.Server.RestApi.Extensions;
using ActiveReports.Server.RestApi.Servicing;
using ActiveReports.Server.Remoting.Controller;
using ActiveReports.Server.Security;
using ActiveReports.Server.Storage;
using ActiveReports.Server.Validation.Describe;
using GrapeCity.ActiveReports.Extensibility.Definition.Components;
using CaltaBex.Common;
using Microsoft.Owin;
using Newtonsoft.Json;
using GrapeCity.ActiveReports.PageReportModel;
using GrapeCity.ActiveReports.PageReportModel.Json;
using GrapeCity.Enterprise.Data.DataEngine.Expressions;
using Owin;
using Owin.Routing;
using System.Xml.Linq;
using System.Globalization;
using System.Drawing;
using System.Drawing.Imaging;
using CaltaBex.Server;
using PageReport = GrapeCity.ActiveReports.PageReport;

namespace ActiveReports.Server.RestApi.Handlers
{
    /// <summary>
    /// Routes under api/designtime. Chart rendering goes through the job facade shared with
    /// BaseJobApi.
    /// </summary>
    [RoutePrefix("api/designtime")]
    internal class DesignTimeReportItemsApi : BaseJobApi
    {
        /// <summary>
        /// Kept in addition to the copy given to the base class, so this class can start render
        /// jobs and wait on their results.
        /// </summary>
        private readonly IJobFacade _jobFacade;

        public DesignTimeReportItemsApi(IOwinContext owinContext, ISecurityProvider securityProvider, IJobFacade jobFacade)
            : base(owinContext, jobFacade)
        {
            // Only the security provider is null-checked here; the job facade is passed to the
            // base unchecked.
            if (securityProvider == null) throw new ArgumentNullException("securityProvider");
            SecurityProvider = securityProvider;
            _jobFacade = jobFacade;
        }

        public ISecurityProvider SecurityProvider { get; private set; }

        /// <summary>
        /// Marked as the response serializer settings, so responses share BaseJsonSettings.
        /// </summary>
        [ResponseSerializerSettings]
        public static JsonSerializerSettings Settings
        {
            get { return BaseJsonSettings; }
        }

        [Route("/chart")]
        [HttpPost]
        public async Task RenderChartImages(Stream chartContent)
        {
            // Convert Chart content to PageReport
            var chartsInfo = LoadChartsInfo(chartContent);
            // Rewrites the deserialized charts in place and places them side by side on one page
            // with a shared sample dataset.
            var reportCharts = PrepareChartsReport(chartsInfo);
            // The report is serialized to RDL and stored, so rendering works from the stored
            // document id and not from this in-memory object.
            var reportChartsId = SaveReportToServer(reportCharts.PageReport);
            // Safe to dispose here because only the stored RDL and the frame rectangles are needed
            // from now on.
            reportCharts.PageReport.Dispose();
            // The frames carry each chart's name and millimetre position, used to cut the rendered
            // page back into separate images.
            await RenderCharts(reportChartsId, reportCharts.Frames);
        }

        /// <summary>
        /// Deserialized from the request body with the report JSON serializer. Charts is the only
        /// required input; the layout code reads its Length and iterates EmbeddedImages without a
        /// null check.
        /// </summary>
        private struct ChartsInfo
        {
            public Chart[] Charts { get; set; }
            public EmbeddedImage[] EmbeddedImages { get; set; }
            public string ThemeUri { get; set; }
            public string SeriesLabelTemplate { get; set; }
            public string Code { get; set; }
        }

        /// <summary>
        /// Name is the XML and dataset field name that holds a series' values; Label is the legend
        /// text. Equality is the default struct comparison of both fields, which is what the
        /// Contains and Distinct calls rely on.
        /// </summary>
        private struct SeriesName
        {
            public string Name { get; set; }
            public string Label { get; set; }
        }

        /// <summary>
        /// Pairs the built report with the per-chart rectangles needed after rendering.
        /// </summary>
        private struct ChartReport
        {
            public PageReport PageReport { get; set; }
            public ChartFrame[] Frames { get; set; }
        }

        //Generates the temporary report that is to be rendered in order to get the chart images 
        private static ChartReport PrepareChartsReport(ChartsInfo chartsInfo)
        {
            // The chart objects in this array are replaced with their rewritten versions as the
            // loop goes.
            var charts = chartsInfo.Charts;
            // The label prefix for charts without static series falls back to "Series", giving
            // legend labels like "Series 1".
            var seriesLabelTemplate = chartsInfo.SeriesLabelTemplate ?? "Series";
            var frameInfo = new ChartFrame[charts.Length];

            // crate a new report
            var report = new PageReport();

            // Field names are positional (C_1, series_1, and so on), so charts share names. These
            // lists keep one copy of each name, and the single dataset serves every chart.
            var allCategoryNames = new List<string>();
            var allSeriesNames = new List<SeriesName>();
            // iterate chart arrray to prepare the charts for frame rendering 
            // populates the list of category field names and series field names 
            var width = Length.Zero;
            // Charts are placed left to right, so the page is as wide as the sum of widths and as
            // tall as the tallest chart.
            var maxHeight = Length.Zero;
            for (var i = 0; i < charts.Length; i++)
            {
                // Names are computed from the chart before PrepareChartDataFields clears and
                // rebuilds its groupings.
                var categoryNames = GetChartCategoryNames(charts[i]);
                var seriesNames = GetChartSeriesNames(charts[i], seriesLabelTemplate);

                categoryNames.ForEach(name =>
                {
                    if (allCategoryNames.Contains(name) == false)
                    {
                        allCategoryNames.Add(name);
                    }
                });
                seriesNames.ForEach(name =>
                {
                    if (allSeriesNames.Contains(name) == false)
                    {
                        allSeriesNames.Add(name);
                    }
                });

                // Must follow the name collection above, since this call reads the original
                // ChartData and SeriesGroupings and then replaces them.
                charts[i] = PrepareChartDataFields(charts[i], categoryNames, seriesNames);
                charts[i].DataSetName = "TempDataSource";
                charts[i].Top = Length.Zero;
                // Each chart starts where the previous one ended. For example, widths of 4in and
                // 3in give lefts of 0 and 4in and a page width of 7in.
                charts[i].Left = width;
                width = Length.Add(width, charts[i].Width);
                if (charts[i].Height > maxHeight)
                {
                    maxHeight = charts[i].Height;
                }
                // The rectangle is stored in millimetres; SplitImageToFrames converts it to pixels
                // using the rendered image's DPI.
                frameInfo[i] = new ChartFrame
                {
                    Name = charts[i].Name,
                    Place = new System.Drawing.RectangleF(charts[i].Left.ToMillimeters(), charts[i].Top.ToMillimeters(), charts[i].Width.ToMillimeters(), charts[i].Height.ToMillimeters())
                };
                report.Report.Body.ReportItems.Add(charts[i]);
            }

            // The data source and the dataset share the name TempDataSource, which is also the
            // DataSetName given to every chart above.
            var dataSource = GenerateChartDataSource("TempDataSource", allCategoryNames.ToArray(), allSeriesNames.ToArray());
            var dataSet = GenerateChartDataSet("TempDataSource", allCategoryNames.ToArray(), allSeriesNames.ToArray());

            report.Report.DataSources.Add(dataSource);
            report.Report.DataSets.Add(dataSet);
            report.Report.PageWidth = width;
            report.Report.PageHeight = maxHeight;
            report.Report.Width = width;
            report.Report.Body.Height = maxHeight;
            // Custom code from the request is carried over so chart expressions that call it still
            // evaluate.
            report.Report.Code = chartsInfo.Code ?? string.Empty;
            chartsInfo.EmbeddedImages.ForEach(image => report.Report.EmbeddedImages.Add(image));
            // The theme is only set when one was supplied, leaving the report's default otherwise.
            if (!string.IsNullOrEmpty(chartsInfo.ThemeUri))
            {
                report.Report.ThemeUri = chartsInfo.ThemeUri;
            }
            return new ChartReport { PageReport = report, Frames = frameInfo };
        }

        private static Chart PrepareChartDataFields(Chart chart, string[] categoryNames, SeriesName[] seriesNames)
        {
            // Counts series groupings that have no static members, i.e. dynamic ones. Each adds a
            // factor of three to the sample series per series name: zero dynamic groupings give 1,
            // one gives 3, and two give 9.
            var expressionsCount = chart.SeriesGroupings.Count(series => series.StaticSeries.Count == 0);
            var dataPointsCount = Convert.ToInt32(Math.Pow(3, expressionsCount));
            // Assumes the chart has at least one value axis. Its name is the fallback for series
            // whose own axis is not copied below.
            string chartValueAxisName = chart.ChartValueAxes[0].Axis.Name;
            var hasStaticSeriesGroup = chart.SeriesGroupings.Any(sGrouping => sGrouping.StaticSeries.Count > 0);

            // Builds one dynamic category grouping per category field. It groups and labels by
            // =Fields!C_n.Value, so categories come from the generated letter values.
            var categoryGroupings = categoryNames.Select(name =>
            {
                var categoryGrouping = new CategoryGrouping
                {
                    DynamicCategories = new DynamicCategoriesSeries
                    {
                        Grouping = new Grouping { Label = ExpressionInfo.FromString("=Fields!" + name + ".Value"), Name = name },
                        Label = ExpressionInfo.FromString("=Fields!" + name + ".Value"),
                    }
                };
                categoryGrouping.DynamicCategories.Grouping.GroupExpressions.Add(ExpressionInfo.FromString("=Fields!" + name + ".Value"));
                return categoryGrouping;
            }).ToArray();

            var seriesGrouping = new SeriesGrouping();
            // Every series name is expanded into dataPointsCount rebuilt series. All of them go
            // under a single static series grouping, with one static member per series.
            var staticMembers = new StaticMember[seriesNames.Length * dataPointsCount];
            var chartSeriesCollection = new ChartSeries[seriesNames.Length * dataPointsCount];

            for (var sNameIndex = 0; sNameIndex < seriesNames.Length; sNameIndex++)
            {
                for (var dataPointsIndex = 0; dataPointsIndex < dataPointsCount; dataPointsIndex++)
                {
                    var collIndex = sNameIndex * dataPointsCount + dataPointsIndex;
                    // Copying the type from chart series to chartSeriesElement
                    var chartSeriesElement = new ChartSeries();
                    // The original series at the same position, when there is one, supplies the
                    // plot type, the data point layout and the styling. Extra series names beyond
                    // the original ChartData get defaults.
                    if (chart.ChartData.Count > sNameIndex)
                    {
                        chartSeriesElement.PlotType = chart.ChartData[sNameIndex].PlotType;
                    }

                    // Copies only the shape of the original data points (how many values each
                    // has), not their expressions. Those are regenerated below.
                    if (chart.ChartData.Count > sNameIndex && chart.ChartData[sNameIndex].DataPoints.Count > 0)
                    {
                        chart.ChartData[sNameIndex].DataPoints.ForEach(dataPoint =>
                        {
                            var updDataPoint = new DataPoint();
                            dataPoint.DataValues.ForEach(dataValue => updDataPoint.DataValues.Add(new DataValue()));
                            chartSeriesElement.DataPoints.Add(updDataPoint);
                        });
                    }
                    else
                    {
                        chartSeriesElement.DataPoints.Add(new DataPoint());
                    }

                    for (var dpIdx = 0; dpIdx < chartSeriesElement.DataPoints.Count; dpIdx++)
                    {
                        // Charts with static series keep the value count copied from the original
                        // points. Otherwise each point is padded to the count its chart type
                        // needs: 2 for Scatter and Stock, 3 for Candlestick, 4 for Bubble. The
                        // Bubble check comes last and overrides its earlier 3.
                        if (!hasStaticSeriesGroup)
                        {
                            var requiredCount = 1;
                            if (chart.Type == ChartType.Scatter || chart.Type == ChartType.Stock)
                            {
                                requiredCount = 2;
                            }
                            if (chart.Type == ChartType.Bubble || chart.Type == ChartType.Candlestick)
                            {
                                requiredCount = 3;
                            }
                            if (chart.Type == ChartType.Bubble)
                            {
                                requiredCount = 4;
                            }
                            for (var dValueIdx = chartSeriesElement.DataPoints[dpIdx].DataValues.Count; dValueIdx < requiredCount; dValueIdx++)
                            {
                                chartSeriesElement.DataPoints[dpIdx].DataValues.Add(new DataValue());
                            }
                        }

                        for (var dataValIndex = 0; dataValIndex < chartSeriesElement.DataPoints[dpIdx].DataValues.Count; dataValIndex++)
                        {
                            // Bubble values are spread around the series field. The first two
                            // values sit 10 below and 10 above it. The third and fourth add -5 or
                            // +4 when the field is even and +5 or -4 when it is odd.
                            if (chart.Type == ChartType.Bubble)
                            {
                                if (dataValIndex == 0 || dataValIndex == 1)
                                {
                                    var offset = dataValIndex == 0 ? -10 : 10;
                                    chartSeriesElement.DataPoints[dpIdx].DataValues[dataValIndex].Value =
                                        ExpressionInfo.FromString("=Fields!" + seriesNames[sNameIndex].Name + ".Value + " + offset);

                                }
                                else
                                {
                                    var offset = dataValIndex == 2 ? -5 : 4;
                                    chartSeriesElement.DataPoints[dpIdx].DataValues[dataValIndex].Value =
                                        ExpressionInfo.FromString("=Fields!" + seriesNames[sNameIndex].Name + ".Value + IIF((Fields!" + seriesNames[sNameIndex].Name + ".Value Mod 2) = 0, " + offset + ", " + offset * -1 + ")");
                                }
                            }
                            else
                            {
                                // Value index 1 reads the next series' field, wrapping around;
                                // every other index reads the series' own field. All get
                                // dataPointsIndex*10 added. For example, with series_1 and
                                // series_2 and dataPointsIndex 2, series_1 gets
                                // "=Fields!series_1.Value + 20" and "=Fields!series_2.Value + 20".
                                chartSeriesElement.DataPoints[dpIdx].DataValues[dataValIndex].Value =
                                    ExpressionInfo.FromString("=Fields!" + seriesNames[dataValIndex == 1 ? (sNameIndex + 1) % seriesNames.Length : sNameIndex].Name + ".Value + " + dataPointsIndex * 10);
                            }
                        }

                        // Marker, style and data label come from the original point at the same
                        // index, so the preview keeps the designer's formatting.
                        if (chart.ChartData.Count > sNameIndex && chart.ChartData[sNameIndex].DataPoints.Count > dpIdx)
                        {
                            chartSeriesElement.DataPoints[dpIdx].Marker = chart.ChartData[sNameIndex].DataPoints[dpIdx].Marker;
                            chartSeriesElement.DataPoints[dpIdx].Style = chart.ChartData[sNameIndex].DataPoints[dpIdx].Style;
                            chartSeriesElement.DataPoints[dpIdx].DataLabel = chart.ChartData[sNameIndex].DataPoints[dpIdx].DataLabel;
                        }
                    }

                    // Only Auto, Column and Bar charts keep each original series' own type,
                    // subtype and value axis, which allows mixed series. Any other chart type, and
                    // any series beyond the original ones, take the chart-level type, subtype and
                    // first value axis.
                    var isApplicableFor = chart.Type == ChartType.Auto || chart.Type == ChartType.Column || chart.Type == ChartType.Bar;
                    if (chart.ChartData.Count > sNameIndex && isApplicableFor)
                    {
                        chartSeriesElement.ValueAxisName = chart.ChartData[sNameIndex].ValueAxisName;
                        chartSeriesElement.Type = chart.ChartData[sNameIndex].Type;
                        chartSeriesElement.Subtype = chart.ChartData[sNameIndex].Subtype;
                    }
                    else
                    {
                        chartSeriesElement.ValueAxisName = chartValueAxisName;
                        chartSeriesElement.Subtype = chart.Subtype;
                        chartSeriesElement.Type = chart.Type;
                    }

                    chartSeriesCollection[collIndex] = chartSeriesElement;

                    // The static member label is the series label turned into an expression, and
                    // it is what the legend shows for each of the dataPointsCount copies.
                    staticMembers[collIndex] = new StaticMember { Label = ExpressionInfo.FromString(seriesNames[sNameIndex].Label) };
                }
            }

            // Clearing happens only after the loop, because the loop still reads the original
            // ChartData and SeriesGroupings.
            chart.CategoryGroupings.Clear();
            chart.ChartData.Clear();
            chart.SeriesGroupings.Clear();
            chart.CategoryGroupings.AddRange(categoryGroupings);
            chart.ChartData.AddRange(chartSeriesCollection);
            seriesGrouping.StaticSeries.AddRange(staticMembers);
            chart.SeriesGroupings.Add(seriesGrouping);
            return chart;
        }

        private static DataSource GenerateChartDataSource(string dataSourceName, string[] categoryNames, SeriesName[] seriesNames)
        {
            // The XML provider gets its data inline through the xmldata= connect string, so no
            // external file or connection is involved.
            var connectionString = "xmldata=" + GenerateChartDataSourceConnString(categoryNames, seriesNames);

            var dataSource = new DataSource
            {
                ConnectionProperties = new ConnectionProperties
                {
                    ConnectString = connectionString,
                    IntegratedSecurity = false,
                    DataProvider = "XML"
                },
                Name = dataSourceName,
                Transaction = false
            };

            return dataSource;
        }

        //Generates the xml data content for the datasource
        private static string GenerateChartDataSourceConnString(string[] categoryNames, SeriesName[] seriesNames)
        {
            // Rows scale with the category count, three per category, but stay between 5 and 26.
            // For example, 1 category gives 5 rows, 2 give 6, and 9 or more give 26. The cap of 26
            // keeps 'A' + row index within A to Z.
            int entityCount = Math.Min(Math.Max(categoryNames.Length * 3, 5), 26);
            // A fixed seed makes the random series values the same on every request, so previews
            // of the same chart look alike.
            var random = new Random(48);
            //Creates an XML Structure for the report data
            var body = new XElement("BODY", Enumerable.Range(0, entityCount).Select(eIdx =>
                new XElement("ENTITY",
                    categoryNames.Distinct().Select((name, cIdx) => new XElement(name, GenerateCategoryValue(eIdx, entityCount, cIdx, categoryNames.Length))),
                    seriesNames.Distinct().Select((name, sIdx) => new XElement(name.Name, random.Next(10, 60)))
                    )));
            // Written without formatting because the XML is embedded directly in the connection
            // string.
            return body.ToString(SaveOptions.DisableFormatting);
        }

        private static string GenerateCategoryValue(int entityId, int entityCount, int categoryId, int categoryCount)
        {
            // The last category gets one letter per row (A, B, C...). Earlier categories repeat a
            // letter over several rows to form outer groups. With 2 categories and 6 rows,
            // category 0 divides by 2, giving A_2, A_2, B_2, B_2, C_2, C_2, while category 1 gives
            // A to F.
            if (categoryId == categoryCount - 1)
            {
                return ((char)('A' + entityId)).ToString(CultureInfo.InvariantCulture);
            }
            return string.Concat((char)('A' + entityId / (categoryCount - categoryId)), '_', categoryCount - categoryId);
        }

        private static DataSet GenerateChartDataSet(string dataSourceName, string[] categoryNames, SeriesName[] seriesNames)
        {
            var dataSet = new DataSet
            {
                Name = dataSourceName,
                Query = new Query
                {
                    CommandText = "//BODY//ENTITY",
                    DataSourceName = dataSourceName
                }
            };

            // One field per distinct category and series name. Field names match the XML element
            // names, which the //BODY//ENTITY query returns one row per ENTITY.
            categoryNames.Append(seriesNames.Select(name => name.Name).ToArray()).Distinct().ForEach(name =>
            {
                dataSet.Fields.Add(new Field(name, name, ExpressionInfo.EmptyString));
            });
            return dataSet;
        }

        private static string[] GetChartCategoryNames(Chart chart)
        {
            var hasStaticSeriesGroup = chart.SeriesGroupings.Any(sGrouping => sGrouping.StaticSeries.Count > 0);
            // A chart with no category groupings still gets one category field, C_1, unless it has
            // static series, in which case it may get none.
            var cNameCount = Math.Max(chart.CategoryGroupings.Count, hasStaticSeriesGroup == false ? 1 : 0);
            return Enumerable.Range(1, cNameCount).Select(cIdx => "C_" + cIdx).ToArray();
        }

        private static SeriesName[] GetChartSeriesNames(Chart chart, string seriesLabelTemplate)
        {
            var seriesNames = new List<SeriesName>();
            int seriesCount = 0;
            chart.SeriesGroupings.ForEach(sGrouping =>
            {
                sGrouping.StaticSeries.ForEach(sSeries =>
                {
                    // Static series are numbered from series_0 in the order they appear across all
                    // series groupings. The label is the static member's label text.
                    seriesNames.Add(new SeriesName { Name = "series_" + (seriesCount++), Label = sSeries.Label.ToString() });
                });
            });
            // Charts with no static series get two default series named series_1 and series_2,
            // labelled from the template.
            if (seriesCount <= 0)
            {
                return new[] { new SeriesName { Name = "series_1", Label = $"{seriesLabelTemplate} 1" }, new SeriesName { Name = "series_2", Label = $"{seriesLabelTemplate} 2" } };
            }
            return seriesNames.ToArray();
        }

        private string SaveReportToServer(PageReport pageReport)
        {
            string id = string.Empty;
            OwinContext.OpenDocumentSession(session =>
            {
                // Picks a name in the "reports" collection that is not already in use, based on
                // "report".
                var name = session.GetUniqueName("reports", "report");
                var data = Encoding.UTF8.GetBytes(pageReport.ToRdlString());
                var document = data.DescribeReport(session);
                document.Name = name;
                document.Description = "None";

                // A temporary document: the store removes it once it has expired.
                id = session.Reports().Add(document, null, null, DocumentStatus.Temporary);

                // post-processing of the report
                var patcher = new ReportPatcher(document.Type, data, id, name);
                // The patched bytes, not the original RDL, are what get stored by the update
                // below.
                data = patcher.CommitChanges();

                session.Reports().Update(id, document, stream => stream.Write(data, 0, data.Length), null, false);
                // Changes are committed inside the session callback. The id is read from the
                // closure after the callback has returned.
                session.ApplyChanges();
            });
            return id;
        }

        //Loads the chart json info
        private static ChartsInfo LoadChartsInfo(Stream input)
        {
            // Disposing the reader also closes the request stream.
            using (var reader = new StreamReader(input))
            using (var jReader = new JsonTextReader(reader))
            {
                // Uses the report-model JSON serializer, so the charts must come in the page
                // report JSON format.
                var serializer = CreateSerializer();
                return serializer.Deserialize<ChartsInfo>(jReader);
            }
        }

        internal static JsonSerializer CreateSerializer()
        {
            return ReportJsonSerializer.CreateSerializer();
        }

        private async Task RenderCharts(string id, ChartFrame[] frames)
        {
            // The stored document supplies the renderer type and name for the job.
            var doc = OwinContext.GetDocument<ActiveReports.Server.Documents.Report>(id);
            var userInfo = OwinContext.GetUserInfo();
            //setup the RenderRequest
            var renderTask = new RenderReportTask
            {
                ReportId = id,
                ReportType = doc.Type.ToRendererType(),
                UrlTemplate = ResourceUrlBuilder.GetUrlTemplate(),
                Name = doc.Name,
                Extension = "image",
                ExtensionSettings = new Dictionary<string, string> { { "ImageType", "PNG" } },
                UserContext = userInfo.UserContext,
                TenantCode = userInfo.TenantCode,
                ImpersonateRoles = CurrentUser.Roles.Append(CurrentUser.UserRole()).ToArray()
            };

            var jobEntryHandle = _jobFacade.StartJob(renderTask);

            //process the request
            await CheckRenderResult(jobEntryHandle.Id, frames);
        }

        private async Task CheckRenderResult(Guid requestId, ChartFrame[] frames)
        {
            // Waits at most DefaultTimeout milliseconds. A missing CacheValue means the render is
            // not available yet.
            var res = await _jobFacade.WaitForJobResult(requestId, TimeSpan.FromMilliseconds(DefaultTimeout));
            var jobResult = res.Result;
            if (jobResult.CacheValue == null)
            {
                SetStatusCode(HttpStatusCode.Accepted);
                // The id returned to the client prefers the RequestId reported in the result and
                // falls back to the started job's id when that is empty.
                var requestedTaskId = res.RequestId != Guid.Empty ? res.RequestId : requestId;
                await OwinContext.WriteJson(new { Id = requestedTaskId.ToString("D") }, null);
            }
            else
            {
                // The JSON is built in memory and then copied to the response body asynchronously.
                using (var ms = new MemoryStream())
                using (var outputWriter = new StreamWriter(ms))
                {
                    // Frames and images stay in the same order, and each image carries its chart's
                    // name.
                    var renderedImages = SplitImageToFrames(jobResult.CacheValue.Value, frames);
                    outputWriter.Write(JsonConvert.SerializeObject(renderedImages));
                    outputWriter.Flush();

                    ms.Position = 0;
                    await ms.CopyToAsync(OwinContext.Response.Body);
                }
            }
        }

        private static RenderedImage[] SplitImageToFrames(Stream stream, ChartFrame[] frames)
        {
            var renderedImages = new RenderedImage[frames.Length];
            using (var img = System.Drawing.Image.FromStream(stream))
            {
                float scalingDpiX, scalingDpiY;
                // The image's own DPI is used to convert the millimetre frames to pixels.
                using (var currentGraph = Graphics.FromImage(img))
                {
                    scalingDpiX = currentGraph.DpiX;
                    scalingDpiY = currentGraph.DpiY;
                }
                for (int i = 0; i < frames.Length; i++)
                {
                    // ChartFrame is a struct, so converting Place here changes only this local
                    // copy and not the caller's array.
                    var frame = frames[i];
                    // Millimetres become pixels as mm * dpi / 25.4. For example, a 50.8 mm wide
                    // chart at 96 DPI becomes 192 pixels.
                    frame.Place = new System.Drawing.RectangleF(frame.Place.Left * scalingDpiX / 25.4f, frame.Place.Top * scalingDpiY / 25.4f, frame.Place.Width * scalingDpiX / 25.4f, frame.Place.Height * scalingDpiY / 25.4f);
                    // The size is truncated to whole pixels.
                    using (var currentBmp = new Bitmap((int)frame.Place.Width, (int)frame.Place.Height))
                    {
                        using (var currentGraph = Graphics.FromImage(currentBmp))
                        {
                            // Cleared to white before drawing the source region into the new
                            // bitmap's full area.
                            currentGraph.Clear(Color.White);
                            var currentRect = new System.Drawing.RectangleF(0, 0, frame.Place.Width, frame.Place.Height);
                            currentGraph.DrawImage(img, currentRect, frame.Place, GraphicsUnit.Pixel);
                        }
                        renderedImages[i] = new RenderedImage
                        {
                            Name = frame.Name,
                            Base64Image = "data:image/png;base64," + ConvertToBase64String(currentBmp)
                        };
                    }
                }
            }
            return renderedImages;
        }

        private static string ConvertToBase64String(System.Drawing.Image img)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                img.Save(ms, ImageFormat.Png);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>
        /// Serialized into the response array as a name and data URI pair.
        /// </summary>
        private struct RenderedImage
        {
            public string Name { get; set; }
            public string Base64Image { get; set; }
        }

        /// <summary>
        /// Place holds millimetres on the page while the report is built and pixels once converted
        /// in SplitImageToFrames.
        /// </summary>
        private struct ChartFrame
        {
            public string Name { get; set; }
            public System.Drawing.RectangleF Place { get; set; }
        }
    }

}
