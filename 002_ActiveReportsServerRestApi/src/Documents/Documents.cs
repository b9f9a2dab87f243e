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
}
