using System;
using Microsoft.Owin;

namespace ActiveReports.Server.RestApi.Handlers
{
    // The site's former handlers: still registered, with nothing left to route.

    [Obsolete]
    internal sealed class I18nHandler
    {
        public I18nHandler(IOwinContext context) { }
    }

    [Obsolete]
    internal sealed class ResourceHttpHandler
    {
        public ResourceHttpHandler(IOwinContext context) { }
    }

    [Obsolete]
    internal sealed class CustomUiHttpHandler
    {
        public CustomUiHttpHandler(IOwinContext context) { }
    }
}
