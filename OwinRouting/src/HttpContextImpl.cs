/*
 * Adapts an OWIN context to HttpContextBase by exposing only Request, which wraps the OWIN request
 * once at construction.
 */
using Microsoft.Owin;
using System.Web;

namespace Owin.Routing
{
    internal sealed class HttpContextImpl : HttpContextBase
    {
        private readonly HttpRequestImpl _request;

        public HttpContextImpl(IOwinContext context)
        {
            _request = new HttpRequestImpl(context.Request);
        }

        public override HttpRequestBase Request
        {
            get { return _request; }
        }
    }
}
