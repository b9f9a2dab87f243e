/*
 * Only ResourceHttpHandler here does work: it answers GET api/resources/{key} by building the
 * cache address jobs were given and copying that item into the response.
 */
using System;
using System.Threading.Tasks;
using ActiveReports.Server.Remoting.Controller;
using CaltaBex.Common;
using Microsoft.Owin;
using Owin.Routing;

namespace ActiveReports.Server.RestApi.Handlers
{
    // The site's former handlers, still registered.

    [Obsolete]
    internal sealed class I18nHandler
    {
        public I18nHandler(IOwinContext context) { }
    }

    /// <summary>Serves the results jobs keep in the cache, at the addresses ResourceUrlBuilder gives.</summary>
    [Obsolete]
    [RoutePrefix("api/resources")]
    internal sealed class ResourceHttpHandler
    {
        private readonly IOwinContext _context;
        private readonly IControllerService _controller;

        public ResourceHttpHandler(IOwinContext context, IControllerService controller)
        {
            _context = context;
            _controller = controller;
        }

        [Route("{key}")]
        public async Task Get(string key)
        {
            // The key fills the same URL template used when jobs were started, so the lookup uses
            // the address the job's result was stored under.
            var item = RestApiTools.GetCacheItem(_controller, string.Format(ResourceUrlBuilder.GetUrlTemplate(), key));
            // A missing item raises DocumentNotFoundException instead of writing a response here.
            if (item == null)
                throw new DocumentNotFoundException("No resource " + key);
            // The content type is set before the copy, because headers go out once the body
            // starts.
            _context.Response.ContentType = item.ContentType;
            await item.Value.CopyToAsync(_context.Response.Body);
        }
    }

    [Obsolete]
    internal sealed class CustomUiHttpHandler
    {
        public CustomUiHttpHandler(IOwinContext context) { }
    }
}
