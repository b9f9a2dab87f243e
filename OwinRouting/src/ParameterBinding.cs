namespace Owin.Routing
{
    /// <summary>
    /// The part of a request a handler parameter is read from.
    /// </summary>
    public enum RequestElement
    {
        Route,
        Query,
        Form,
        Body,
    }

    /// <summary>
    /// Where one handler parameter comes from for one HTTP method ("*" for any).
    /// </summary>
    internal sealed class ParameterBinding
    {
        public ParameterBinding(string method, RequestElement source, string name)
        {
            Method = method;
            Source = source;
            Name = name;
        }

        public string Method { get; private set; }
        public RequestElement Source { get; private set; }
        public string Name { get; private set; }

        public override string ToString()
        {
            return string.Format("{0} {1}.{2}", Method, Source, Name);
        }
    }
}
