using System;
using System.Collections.Generic;
using System.IO;
using ActiveReports.Server.Remoting.Runner;
using CaltaBex.Common;

namespace ActiveReports.Server.Remoting.Controller
{
    /// <summary>
    /// The far side of the job system: it runs jobs on its agents and keeps their results and the
    /// chunks (pages) they publish in its cache.
    /// </summary>
    public interface IControllerService
    {
        /// <summary>Starts the task and returns the job's request id.</summary>
        Guid StartJob(object task, bool useCache);
        void CancelJob(Guid requestId);
        /// <summary>Answers a Journal query object with a JournalEntryQueryValueResult, or null.</summary>
        object SelectJournalEntries(object query);
        /// <summary>The cached value at the address, or null.</summary>
        CacheValue GetCacheItem(string url);
        /// <summary>The chunk of the job's resource, or null while it isn't made.</summary>
        CacheValue GetChunk(Guid requestId, string resource, int index);
        ChunkProgress GetProgress(Guid requestId, string resource);
        /// <summary>Calls back whenever the job publishes a chunk or ends, until disposed.</summary>
        IDisposable WatchProgress(Guid requestId, Action onChange);
    }
}

namespace ActiveReports.Server.Remoting.Runner
{
    /// <summary>A cached result: the bytes and their content type.</summary>
    public sealed class CacheValue
    {
        public CacheValue()
        {
            Value = new MemoryStream();
        }

        public CacheValue(byte[] data, string contentType)
        {
            Value = new MemoryStream(data, false);
            ContentType = contentType;
        }

        public Stream Value { get; set; }
        public string ContentType { get; set; }
    }

    /// <summary>How many chunks of a resource a job has published, and whether it has ended.</summary>
    public sealed class ChunkProgress
    {
        public int AvailableChunks { get; set; }
        public bool Complete { get; set; }
        public bool Cancelled { get; set; }
    }

    /// <summary>The outcome of a job's task as the agent reports it.</summary>
    public interface ITaskResult
    {
        string ContentType { get; }
    }

    public enum ReportEngineType
    {
        Classic,
        NetCore,
    }

    public sealed class ReportParameter
    {
        public ReportParameter(string name, string domain, string[] values)
        {
            Name = name;
            Domain = domain;
            Values = values ?? new string[0];
        }

        public string Name { get; private set; }
        public string Domain { get; private set; }
        public string[] Values { get; private set; }
    }

    public static class TaskSettings
    {
        /// <summary>The setting converted to T; a missing or empty one gives defval.</summary>
        public static T Get<T>(this IDictionary<string, string> settings, string key, T defval)
        {
            string value;
            return settings != null && settings.TryGetValue(key, out value) && !string.IsNullOrEmpty(value) ? value.ToType<T>() : defval;
        }
    }
}

namespace ActiveReports.Server.Implementation
{
    using System.Collections.Generic;
    using ActiveReports.Server.Remoting.Runner;

    public abstract class ReportTask
    {
        public string ReportId { get; set; }
        public string UrlTemplate { get; set; }
    }

    public sealed class RenderReportTask : ReportTask
    {
        public RenderReportTask()
        {
            Parameters = new List<ReportParameter>();
            ExtensionSettings = new Dictionary<string, string>();
        }

        public ReportEngineType ReportType { get; set; }
        public string Name { get; set; }
        public string Extension { get; set; }
        public Dictionary<string, string> ExtensionSettings { get; set; }
        public string UserContext { get; set; }
        public string TenantCode { get; set; }
        public string[] ImpersonateRoles { get; set; }
        public int PreviewPages { get; set; }
        public List<ReportParameter> Parameters { get; private set; }
    }

    public sealed class SnapshotReportTask : ReportTask
    {
        public SnapshotReportTask()
        {
            Parameters = new List<ReportParameter>();
        }

        public ReportEngineType ReportType { get; set; }
        public string UserContext { get; set; }
        public string TenantCode { get; set; }
        public List<ReportParameter> Parameters { get; private set; }
    }

    public sealed class DataSnapshotTask : ReportTask
    {
        public string DataDefinition { get; set; }
        public string DataParameters { get; set; }
    }

    public sealed class DataSnapshotSortTask : ReportTask
    {
        public string DocumentId { get; set; }
        public string SortState { get; set; }
    }

    /// <summary>The tables and columns of a shared data source.</summary>
    public sealed class DataSourceSchemaTask : ReportTask
    {
        public string Provider { get; set; }
        public string ConnectionString { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    public enum DataSetAction
    {
        Validate,
        Execute,
        Schema,
        StoredProcedureParameters,
    }

    /// <summary>
    /// A command on a shared data source: Query is {"DataSourceName", "CommandText", "CommandType"},
    /// Parameters [{"ParameterName", "Value"}].
    /// </summary>
    public sealed class DataSetTask : ReportTask
    {
        public DataSetAction Action { get; set; }
        public string Query { get; set; }
        public string Parameters { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public int Limit { get; set; }
    }

    public sealed class ExportDocumentTask : ReportTask
    {
        public ExportDocumentTask()
        {
            ExtensionSettings = new Dictionary<string, string>();
        }

        public ReportEngineType ReportType { get; set; }
        public string Name { get; set; }
        public string Extension { get; set; }
        public Dictionary<string, string> ExtensionSettings { get; set; }
        public string DocumentId { get; set; }
        public string[] InteractiveActions { get; set; }
    }

}
