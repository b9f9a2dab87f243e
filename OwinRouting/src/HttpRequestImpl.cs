using System.Collections.Specialized;
using System.Web;
using Microsoft.Owin;

namespace Owin.Routing
{
    /// <summary>
    /// Adapts an OWIN request to HttpRequestBase with the members route matching reads: the path
    /// as "~/..." with no extra path info, the method and the query.
    /// </summary>
    internal sealed class HttpRequestImpl : HttpRequestBase
    {
        private readonly IOwinRequest _request;

        public HttpRequestImpl(IOwinRequest request)
        {
            _request = request;
        }

        public override string AppRelativeCurrentExecutionFilePath
        {
            get { return "~/" + (_request.Path.Value ?? string.Empty).TrimStart('/'); }
        }

        public override string PathInfo
        {
            get { return string.Empty; }
        }

        public override string HttpMethod
        {
            get { return _request.Method; }
        }

        public override NameValueCollection QueryString
        {
            get { return _request.Query.ToNameValueCollection(); }
        }
    }
}
