/*
 * Exposes HTTP endpoints under api/reports that start report jobs (render, export, snapshot, data
 * query, data sort), return their results, hand out rendered pages chunk by chunk, and cancel
 * them. Each create handler validates the posted settings and loads the report through GetReport,
 * which throws for a missing report and checks dataset access. It then builds a task object and
 * JobOptions and passes both to StartJob. Result routes call WaitForJob, and page routes read
 * indexed chunks of the pages or delayed_content resource through JobFacade. The v1.0 and legacy
 * routes forward their arguments unchanged to the current handlers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using ActiveReports.Server.Auditing;
using ActiveReports.Server.Configuration;
using ActiveReports.Server.Documents;
using ActiveReports.Server.Errors;
using ActiveReports.Server.Implementation;
using ActiveReports.Server.Remoting.Runner;
using ActiveReports.Server.RestApi.Extensions;
using ActiveReports.Server.RestApi.Servicing;
using ActiveReports.Server.Storage;
using GrapeCity.ActiveReports.Persistence;
using Microsoft.Owin;
using Newtonsoft.Json;
using Owin;
using Owin.Routing;
using CaltaBex.Common;
using CaltaBex.Server;

namespace ActiveReports.Server.RestApi.Handlers
{
	[RoutePrefix("api/reports")]
	internal class ReportRenderingApi : BaseJobApi
	{
		/// <summary>
		/// Keys looked up in a task's ExtensionSettings dictionary; CreateExportTask also writes
		/// the EndPage and RealEndPage keys into it when preview pages are limited.
		/// </summary>
		private const string StreamingEnabledSettingsKey = "StreamingEnabled";
		private const string PreviewPagesSettingsKey = "PreviewPages";
		private const string UsePreviewPagesSettingsKey = "UsePreviewPages";
		private const string EndPageSettingsKey = "EndPage";
		private const string RealEndPageSettingsKey = "RealEndPage";
		private const string PrintOnOpenSettingsKey = "PrintOnOpen";
		/// <summary>
		/// Resource names passed to JobFacade to read the page chunks and delayed-content chunks
		/// that a render job produces.
		/// </summary>
		private const string PagesResourceName = "pages";
		private const string DelayedContentResource = "delayed_content";
		/// <summary>
		/// Milliseconds that GetAvailablePages keeps gathering progress, counted from the start of
		/// the request, when the client sends no throttle.
		/// </summary>
		private const int DefaultPagesThrottle = 500;
		private readonly ActiveReports.Server.Servicing.IAkkaNetFacility _akkaNetFacility;
		private readonly IConfiguration _configuration;

		/// <summary>
		/// The context and job facade go to the base class; a null facility or configuration fails
		/// construction with ArgumentNullException.
		/// </summary>
		public ReportRenderingApi(IOwinContext owinContext, Servicing.IJobFacade jobFacade, ActiveReports.Server.Servicing.IAkkaNetFacility akkaNetFacility, IConfiguration configuration)
			: base(owinContext, jobFacade)
		{
			if (akkaNetFacility == null) throw new ArgumentNullException(nameof(akkaNetFacility));
			if (configuration == null) throw new ArgumentNullException(nameof(configuration));
			_akkaNetFacility = akkaNetFacility;
			_configuration = configuration;
		}

		/// <summary>
		/// Responses are serialized with the settings shared from BaseApi.
		/// </summary>
		[ResponseSerializerSettings]
		public static JsonSerializerSettings JsonSettings => BaseApi.BaseJsonSettings;

		#region ReportRenderingAPI v1.0

		/// <summary>
		/// v1.0 route kept as an alias; it forwards to CreateRenderingTask with the same id and
		/// settings.
		/// </summary>
		[Route("/{id}/renderingRequests")]
		[HttpPost]
		public Task CreateRenderingTaskV10(string id, [MapJson] ReportRenderingSettings settings)
		{
			return CreateRenderingTask(id, settings);
		}

		#endregion

		[SuppressMessage("Microsoft.Maintainability", "CA1506", Justification = "Rewrite is required to fix it")]
		[Route("/{id}/jobs/render")]
		[HttpPost]
		public async Task CreateRenderingTask(string id, [MapJson] ReportRenderingSettings settings)
		{
			// Both checks run before the report is loaded, so a bad body is rejected before any
			// lookup or job is queued.
			if (settings == null) throw new InvalidRequestException("The rendering settings was not passed.");
			if (settings.ExtensionName == null) throw new InvalidRequestException("Invalid report rendering settings. Extension name is required.");

			var report = GetReport(id);
			var user = OwinContext.GetUserInfo();

			var task = new RenderReportTask
			{
				ReportId = id,
				ReportType = report.Type.ToRendererType(),
				UrlTemplate = ResourceUrlBuilder.GetUrlTemplate(),
				Name = report.Name,
				Extension = settings.ExtensionName,
				ExtensionSettings = settings.ExtensionSettings ?? new Dictionary<string, string>(),
				UserContext = user.UserContext,
				TenantCode = user.TenantCode,
				ImpersonateRoles = CurrentUser.Roles.Append(CurrentUser.UserRole()).ToArray()
			};
			// UsePreviewPages is false when the key is absent. When it is true, PreviewPages gets
			// the site-wide PreviewPagesLimit, otherwise 0; a PreviewPages key sent by the client
			// is not read here, unlike in CreateExportTask.
			var usePreviewPages = task.ExtensionSettings.Get(UsePreviewPagesSettingsKey, false);
			// to limit number of rendered pages
			task.PreviewPages = usePreviewPages ? new SettingsApi.SiteSettings(_configuration).PreviewPagesLimit : 0;
			// Parameters are copied only when the array is non-null and non-empty, each one
			// rebuilt from its name, domain and values.
			var reportParameters = settings.ReportParameters;
			if (reportParameters != null && reportParameters.Length > 0)
				task.Parameters.AddRange(reportParameters.Select(p => new ReportParameter(p.Name, p.Domain, p.Values)));
			// With StreamingEnabled true the job timeout becomes 0 whatever the client sent;
			// otherwise the client's Timeout is used, even when null. UseCache defaults to true.
			var streamingEnabled = task.ExtensionSettings.Get(StreamingEnabledSettingsKey, false);
			var options = new JobOptions
			{
				Timeout = streamingEnabled ? 0 : settings.Timeout,
				UseCache = settings.UseCache ?? true,
				AuditAction = AuditActionType.Render
			};
			await StartJob(task, options);
		}

		#region ReportRenderingAPI v1.1
		[Route("/{id}/jobs/snapshot")]
		[HttpPost]
		[SuppressMessage("Microsoft.Maintainability", "CA1506", Justification = "Rewrite is required to fix it")]
		public async Task CreateSnapshotTask(string id, [MapJson] ReportSnapshotSettings settings)
		{
			if (settings == null) throw new InvalidRequestException("The snapshot settings was not passed.");

			var report = GetReport(id);
			// The master-report check runs before the engine-type check, so a broken master
			// reference is reported first.
			EnsureMasterReportAccessible(report);

			var engineType = report.Type.ToRendererType();
			// Only reports whose type maps to the NetCore engine can be snapshotted; any other
			// type is rejected with InvalidRequestException.
			if (engineType != ReportEngineType.NetCore)
				throw new InvalidRequestException("Not supported report type");
			var user = OwinContext.GetUserInfo();
			var task = new SnapshotReportTask
			{
				ReportId = id,
				ReportType = report.Type.ToRendererType(),
				UrlTemplate = ResourceUrlBuilder.GetUrlTemplate(),
				UserContext = user.UserContext,
				TenantCode = user.TenantCode,
			};
			var reportParameters = settings.ReportParameters;
			if (reportParameters != null && reportParameters.Length > 0)
				task.Parameters.AddRange(reportParameters.Select(p => new ReportParameter(p.Name, p.Domain, p.Values)));
			// No AuditAction is set here, unlike the render and export jobs.
			var options = new JobOptions {UseCache = settings.UseCache ?? true, Timeout = settings.Timeout};
			await StartJob(task, options);
		}

		/// <summary>
		/// The route's id reaches this handler only through DataSnapshotSettings, whose constructor
		/// takes it from the route and parses the request body itself.
		/// </summary>
		[Route("/{id}/jobs/data")]
		[HttpPost]
		public async Task CreateExecuteQueryTask(DataSnapshotSettings settings)
		{
			if (settings == null) throw new InvalidRequestException("The snapshot settings was not passed.");
			// GetReport is called for its checks: it throws for an unknown report id and checks
			// dataset access.
			var report = GetReport(settings.ReportId);
			// The same snapshot serializer (dataSetOnly false) that parsed the request body turns
			// the definition and parameters back into JSON strings for the task.
			var serializer = SnapshotSerializer.CreateSerializer(dataSetOnly: false);
			var task = new DataSnapshotTask
			{
				UrlTemplate = ResourceUrlBuilder.GetUrlTemplate(),
				DataDefinition = Serialize(settings.Definition, serializer),
				DataParameters = Serialize(settings.Parameters, serializer),
				ReportId = settings.ReportId,
			};
			var options = new JobOptions {UseCache = settings.UseCache ?? true, Timeout = settings.Timeout};

			await StartJob(task, options);
		}

		[Route("/{id}/jobs/datasort")]
		[HttpPost]
		public async Task CreateDataSortTask(string id, [MapJson] DataSnapshotSortSettings settings)
		{
			if (settings == null) throw new InvalidRequestException("The data snapshot sort settings was not passed.");
			if (settings.DocumentId.IsNullOrEmpty()) throw new InvalidRequestException("Invalid data snapshot settings. Document id is required.");
			// The returned report is not needed; the call only enforces existence and dataset
			// access.
			GetReport(id);

			var task = new DataSnapshotSortTask
			{
				ReportId = id,
				UrlTemplate = ResourceUrlBuilder.GetUrlTemplate(),
				DocumentId = settings.DocumentId,
				SortState = Serialize(settings.SortState, new JsonSerializer()),
			};
			var options = new JobOptions {UseCache = settings.UseCache ?? true, Timeout = settings.Timeout};

			await StartJob(task, options);
		}

		/// <summary>
		/// Writes input as JSON into a StringBuilder. Leaving the using blocks closes the
		/// JsonTextWriter, which flushes its buffered output, so ToString must come after them.
		/// </summary>
		private static string Serialize<T>(T input, JsonSerializer serializer)
		{
			var sb = new StringBuilder();
			using (var sw = new StringWriter(sb))
			using (var writer = new JsonTextWriter(sw))
			{
				serializer.Serialize(writer, input);
			}
			return sb.ToString();
		}
		#endregion

		/// <summary>
		/// Loads the master report only when MasterReportId is set. Any failure, whether a missing
		/// document or a failed dataset check, is replaced by an ArsException with code
		/// MasterReportNotFound, and the original exception is dropped.
		/// </summary>
		private void EnsureMasterReportAccessible(Report report)
		{
			if (report.MasterReportId != null)
			{
				try
				{
					// Ensure master report accessible
					GetReport(report.MasterReportId);
				}
				catch (Exception)
				{
					throw new ArsException("MasterReportNotFound", "Unable to load the master report for the specified content report.");
				}
			}
		}

		/// <summary>
		/// v1.1 plural route; forwards to CreateSnapshotTask with the same id and settings.
		/// </summary>
		[HttpPost]
		[Route("/{id}/jobs/snapshots")]
		public Task CreateSnapshotTaskV11(string id, [MapJson] ReportSnapshotSettings settings)
		{
			return CreateSnapshotTask(id, settings);
		}

		#region ReportRenderingAPI v1.0
		[Route("/{id}/exportRequests")]
		[HttpPost]
		public Task CreateExportTaskV10(string id, [MapJson] ReportExportSettings settings)
		{
			return CreateExportTask(id, settings);
		}

		#endregion

		[Route("/{id}/jobs/export")]
		[HttpPost]
		[SuppressMessage("Microsoft.Maintainability", "CA1506", Justification = "Rewrite is required to fix it")]
		public async Task CreateExportTask(string id, [MapJson] ReportExportSettings settings)
		{
			// All three checks run before the report is loaded.
			if (settings == null) throw new InvalidRequestException("The export report settings was not passed.");
			if (settings.ExtensionName == null) throw new InvalidRequestException("Invalid export report settings. Extension name is required.");
			if (settings.DocumentId.IsNullOrEmpty()) throw new InvalidRequestException("Invalid export report settings. Document id is required.");

			var report = GetReport(id);

			var task = new ExportDocumentTask
			{
				ReportId = id,
				ReportType = report.Type.ToRendererType(),
				UrlTemplate = ResourceUrlBuilder.GetUrlTemplate(),
				Name = report.Name,
				Extension = settings.ExtensionName,
				ExtensionSettings = settings.ExtensionSettings ?? new Dictionary<string, string>(),
				DocumentId = settings.DocumentId,
				InteractiveActions = settings.InteractiveActions
            };
			// With UsePreviewPages true, the client's PreviewPages value is used, falling back to
			// the site limit when absent; otherwise the limit is 0.
			var usePreviewPages = task.ExtensionSettings.Get(UsePreviewPagesSettingsKey, false);
			var previewPages = usePreviewPages
				? task.ExtensionSettings.Get(PreviewPagesSettingsKey, new SettingsApi.SiteSettings(_configuration).PreviewPagesLimit)
				: 0;
			// Example: previewPages 10 with PrintOnOpen false gives RealEndPage "10" and EndPage
			// "11"; with PrintOnOpen true, EndPage is "10". A zero or negative limit skips both
			// keys. Dictionary.Add throws ArgumentException if the client already sent either key.
			if (previewPages > 0)
			{
				task.ExtensionSettings.Add(RealEndPageSettingsKey, previewPages.ToString());
				var extraPage = task.ExtensionSettings.Get(PrintOnOpenSettingsKey, false) ? 0 : 1;
				task.ExtensionSettings.Add(EndPageSettingsKey, (previewPages + extraPage).ToString());
			}
			var streamingEnabled = task.ExtensionSettings.Get(StreamingEnabledSettingsKey, false);
			// ReturnLink matches the returnLink: true passed by GetExportResult and
			// GetExportResultV10 when results are read.
			var options = new JobOptions
			{
				ReturnLink = true,
				Timeout = streamingEnabled ? 0 : settings.Timeout,
				UseCache = settings.UseCache ?? true,
				AuditAction = AuditActionType.Export
			};

			await StartJob(task, options);
		}

		[Route("/jobs/render/{requestId}/cancel")]
		[HttpPost]
		public void CancelRenderTask(Guid requestId)
		{
			// This cancels rendering through the Akka.NET facility and replies 204, while the DELETE
			// routes cancel the job through the job facade.
			_akkaNetFacility.CancelRender(requestId);
			// Replies 204 with no body.
			SetStatusCode(HttpStatusCode.NoContent);
		}

		[Route("/jobs/render/{requestId}")]
		[HttpDelete]
		public void CancelReportTask(Guid requestId)
		{
			// Unlike CancelRenderTask, no status code is set here.
			JobFacade.CancelJob(requestId);
		}

		#region ReportRenderingAPI v1.0
		[Route("/renderingRequests/{requestId}")]
		[HttpDelete]
		public void CancelRequestV10(Guid requestId)
		{
			JobFacade.CancelJob(requestId);
		}
		#endregion

		#region Legacy API
		// Obsolete (Undocumented) API
		[Route("/rendering/{requestId}/pages")]
		public Task GetAvailablePagesLegacy(Guid requestId, [FromUri]int? timeout, [FromUri] int? throttle)
		{
			return GetAvailablePages(requestId, timeout, throttle);
		}
		#endregion

		[Route("/jobs/render/{requestId}/pages/available")]
		public async Task GetAvailablePages(Guid requestId, [FromUri] int? timeout, [FromUri] int? throttle)
		{
			// start is taken before the first wait, so the throttle window includes time spent
			// waiting for the first change.
			var start = DateTime.Now;
			// The first wait uses the client's timeout, else DefaultTimeout.
			var lastPage = await JobFacade.WaitForProgressChange(requestId, PagesResourceName, TimeSpan.FromMilliseconds(timeout ?? DefaultTimeout));
			// A timed-out first wait is written out as is. Otherwise more changes are gathered
			// until the job re-executes, completes, a wait times out, or the window closes.
			// Example: throttle 500 and a first change after 300 ms leave about 200 ms for the
			// loop; a first change after 600 ms skips the loop.
			if (!lastPage.Timeout)
			{
				var queryTimeout = TimeSpan.FromMilliseconds(throttle ?? DefaultPagesThrottle);
				var end = start + queryTimeout;
				while (!lastPage.Reexecuted && !lastPage.Result.Complete && DateTime.Now < end)
				{
					// Each wait gets only the time left in the window, and a timed-out result
					// never replaces the last real one.
					var result = await JobFacade.WaitForProgressChange(requestId, PagesResourceName, end - DateTime.Now);
					if (result.Timeout)
						break;
					lastPage = result;
				}
			}
			// The projection ignores its argument and reads lastPage; the body carries
			// AvailableChunks, Complete and Cancelled.
			await WriteJobResult(lastPage, p => new {lastPage.Result.AvailableChunks, lastPage.Result.Complete, lastPage.Result.Cancelled});
		}

		#region ReportRenderingAPI v1.0
		// Obsolete (Undocumented) API
		[Route("/rendering/{requestId}/page/{pageNumber}")]
		public Task GetPageLegacy(Guid requestId, int pageNumber, [FromUri]int? timeout)
		{
			return GetPage(requestId, pageNumber, timeout);
		}
		#endregion

		[Route("/jobs/render/{requestId}/pages/{pageNumber}")]
		public async Task GetPage(Guid requestId, int pageNumber, [FromUri] int? timeout)
		{
			// Page numbers in the URL are 1-based and chunk indexes 0-based, so page 1 reads chunk
			// 0.
			var result = await JobFacade.GetChunk(requestId, PagesResourceName, pageNumber - 1,
				TimeSpan.FromMilliseconds(timeout ?? DefaultTimeout), false);
			await WriteJobResult(result, cacheValue =>
			{
				// The content type comes from the cached chunk and is set before its Value is
				// returned as the response body.
				SetContentType(cacheValue);
				return cacheValue.Value;
			});
		}

		#region ReportRenderingAPI v1.0
		// Obsolete (Undocumented) API
		[Route("/rendering/{requestId}/page/{pageNumber}/delayedcontent")]
		public Task GetDelayedContentLegacy(Guid requestId, int pageNumber, [FromUri]int? timeout)
		{
			return GetDelayedContent(requestId, pageNumber, timeout);
		}
		#endregion

		[Route("/jobs/render/{requestId}/pages/{pageNumber}/delayedcontent")]

		public async Task GetDelayedContent(Guid requestId, int pageNumber, [FromUri] int? timeout)
		{
			// Same 1-based to 0-based mapping as GetPage, applied to the delayed_content resource.
			var result = await JobFacade.GetChunk(requestId, DelayedContentResource, pageNumber - 1,
				TimeSpan.FromMilliseconds(timeout ?? DefaultTimeout), new CacheValue());
			await WriteJobResult(result, cacheValue =>
			{
				SetContentType(cacheValue);
				return cacheValue.Value;
			});
		}

		#region ReportRendering API v1.0

		/// <summary>
		/// v1.0 alias of GetRenderingResult; both wait with the client's timeout.
		/// </summary>
		[Route("/renderingRequests/{requestId}")]
		public async Task GetRenderingResultV10(Guid requestId, [FromUri] int? timeout)
		{
			await WaitForJob(requestId, timeout);
		}

		#endregion

		[Route("/jobs/render/{requestId}")]
		public async Task GetRenderingResult(Guid requestId, [FromUri] int? timeout)
		{
			await WaitForJob(requestId, timeout);
		}
		[Route("/jobs/snapshot/{requestId}")]
		public async Task GetSnapshotResult(Guid requestId, [FromUri] int? timeout)
		{
			await WaitForJob(requestId, timeout);
		}

		[Route("/jobs/data/{requestId}")]
		public async Task GetDataSnapshotResult(Guid requestId, [FromUri] int? timeout)
		{
			await WaitForJob(requestId, timeout);
		}
		#region ReportRendering API v1.0

		[Route("/exportRequests/{requestId}")]
		public async Task GetExportResultV10(Guid requestId, [FromUri] int? timeout)
		{
			// returnLink is true for both export result routes, matching the export job's
			// ReturnLink option.
			await WaitForJob(requestId, timeout, returnLink: true);
		}

		#endregion
		[Route("/jobs/export/{requestId}")]
		public async Task GetExportResult(Guid requestId, [FromUri] int? timeout)
		{
			await WaitForJob(requestId, timeout, returnLink: true);
		}
		[Route("/jobs/datasort/{requestId}")]
		public async Task GetSortResult(Guid requestId, [FromUri] int? timeout)
		{
			await WaitForJob(requestId, timeout);
		}

		#region Helpers

		/// <summary>
		/// Throws DocumentNotFoundException, naming the Report collection and the id, when no
		/// document exists.
		/// </summary>
		private Report GetReport(string reportId)
		{
			var report = OwinContext.GetDocument<Report>(reportId);
			if (report == null) throw new DocumentNotFoundException(Conventions.GetCollectionName<Report>(), reportId);
			// check that user has permissions for datasets bound to the report.
			if (report.DataSetIds != null && report.DataSetIds.Length > 0)
			{
				// The dataset check runs inside a document session and only when the report lists
				// at least one dataset.
				OwinContext.OpenDocumentSession(session => session.CheckDataSetsAccess(report));
			}
			return report;
		}

		#region MappedJsonParameters

		/// <summary>
		/// Bodies mapped from JSON. A null UseCache is treated as true by every create handler, and
		/// a null Timeout is passed through.
		/// </summary>
		internal class ReportRenderingSettings
		{
			public ReportParameter[] ReportParameters { get; set; }
			public string ExtensionName { get; set; }
			public Dictionary<string, string> ExtensionSettings { get; set; }
			public int? Timeout { get; set; }
			public bool? UseCache { get; set; }
		}
		internal class ReportSnapshotSettings
		{
			public ReportParameter[] ReportParameters { get; set; }
			public int? Timeout { get; set; }
			public bool? UseCache { get; set; }
		}
		internal class ReportExportSettings
		{
			public string[] InteractiveActions { get; set; }
			public string DocumentId { get; set; }
			public string ExtensionName { get; set; }
			public Dictionary<string, string> ExtensionSettings { get; set; }
			public int? Timeout { get; set; }
			public bool? UseCache { get; set; }
		}
		internal class DataSnapshotSettings
		{
			/// <summary>
			/// Built from the route id and the raw body stream. The body is parsed with the
			/// snapshot serializer into the private DataSnapshotQuery shape, and disposing the
			/// reader also closes the input stream. Timeout and UseCache are never set here, so the
			/// data job always gets UseCache true and a null Timeout.
			/// </summary>
			public DataSnapshotSettings([FromRoute("id")]string reportId, [FromBody]Stream inputStream)
			{
				ReportId = reportId;
				var serializer = SnapshotSerializer.CreateSerializer(dataSetOnly: false);
				using (var reader = new StreamReader(inputStream))
				using (var jsonReader = new JsonTextReader(reader))
				{
					var query = serializer.Deserialize<DataSnapshotQuery>(jsonReader);
					Definition = query.Definition;
					Parameters = query.Parameters;
				}
			}
			private class DataSnapshotQuery
			{
				public GrapeCity.Enterprise.Data.DataEngine.Def.Report Definition { get; set; }
				public DataSnapshotSettings.DataParameter[] Parameters { get; set; }
			}
			public string ReportId { get; set; }
			public GrapeCity.Enterprise.Data.DataEngine.Def.Report Definition { get; set; }
			public DataParameter[] Parameters { get; set; }
			public int? Timeout { get; set; }
			public bool? UseCache { get; set; }

			internal class DataParameter
			{
				public string Name { get; set; }
				public object Value { get; set; }
			}
		}
		internal class DataSnapshotSortSettings
		{
			/// <summary>
			/// Maps an int key to a dictionary of SortItem by string key; CreateDataSortTask
			/// serializes this shape unchanged into the task.
			/// </summary>
			public Dictionary<int, Dictionary<string, SortItem>> SortState { get; set; }
			public string DocumentId { get; set; }
			public int? Timeout { get; set; }
			public bool? UseCache { get; set; }
			public class SortItem
			{
				public string Expression { get; set; }

				public GrapeCity.Enterprise.Data.DataEngine.Def.SortDirection Direction { get; set; }
			}
		}

		#endregion

		#endregion
	}
}
