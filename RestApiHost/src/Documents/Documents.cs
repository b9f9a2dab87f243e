namespace ActiveReports.Server.Documents
{
    public abstract class Document
    {
        public string Name { get; set; }
    }

    /// <summary>A published semantic model; its content is the model definition.</summary>
    public class Model : Document
    {
        public string Id { get; set; }
    }

    /// <summary>One user's unsaved changes to a model; its content is the changed definition.</summary>
    public class ModelDraft : Document
    {
        public string Id { get; set; }
        public string User { get; set; }
    }

    /// <summary>A file the server keeps, such as a database a model embeds.</summary>
    public class Resource : Document
    {
    }

    public enum ReportType
    {
        PageReport,
        RdlReport,
        SectionReport,
    }

    /// <summary>A report; its content is the report definition.</summary>
    public class Report : Document
    {
        public ReportType Type { get; set; }
        public string Description { get; set; }
        /// <summary>The report a content report fills in, if any.</summary>
        public string MasterReportId { get; set; }
        /// <summary>The shared data sets the report reads.</summary>
        public string[] DataSetIds { get; set; }
    }

    /// <summary>A shared data set reports read.</summary>
    [CaltaBex.Common.DocumentCollection("datasets")]
    public class SharedDataSet : Document
    {
    }

    /// <summary>A database connection reports share: its ADO.NET provider ("SQLITE" or an invariant name) and connection string.</summary>
    public class SharedDataSource : Document
    {
        public string Provider { get; set; }
        public string ConnectionString { get; set; }
    }

    public class Tag : Document
    {
    }

    /// <summary>The tags one role (or every role, -1) put on one document.</summary>
    public class DocumentTag
    {
        public CaltaBex.Common.DocumentId DocumentId { get; set; }
        public int UserRoleId { get; set; }
        public CaltaBex.Common.DocumentId[] Tags { get; set; }
    }
}
