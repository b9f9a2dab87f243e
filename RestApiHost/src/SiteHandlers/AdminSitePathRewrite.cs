/*
 * OWIN middleware that rewrites the request path for the rest of the pipeline and restores it once
 * the pipeline returns.
 */
using System;
using System.Linq;
using Microsoft.Owin;
using Owin;

namespace ActiveReports.Server.RestApi.SiteHandlers
{
    /// <summary>
    /// This middleware component changes request paths under .../admin to provide proper resources for site pages.
    /// </summary>
    internal static class AdminSitePathRewrite
    {
        private const string _adminDir = "/admin/";
        private static readonly string[] _knownDirs = new[] { "/app/", "/dist/", "/css/", "/dist", "/fonts/", "/img/", "/libs/", "/ui/" };

        public static IAppBuilder UseAdminSitePathRewrite(this IAppBuilder app)
        {
            return app.Use(async (context, next) =>
            {
                if (context.Request.Path.HasValue)
                {
                    var originalPath = context.Request.Path;
                    try
                    {
                        // Only later components see the rewritten path; the finally block restores
                        // it even if one of them throws.
                        context.Request.Path = new PathString(StripAdminSitePath(originalPath.Value));
                        await next();
                        return;
                    }
                    finally
                    {
                        // restore the original path
                        context.Request.Path = originalPath;
                    }
                }
                await next();
            });
        }

        private static string StripAdminSitePath(string path)
        {
            // The last "/admin/" in the path is the one that counts.
            var adminDirIndex = path.LastIndexOf(_adminDir, StringComparison.OrdinalIgnoreCase);
            if (-1 == adminDirIndex)
            {
                return path;
            }
            // Takes the first entry in _knownDirs order that occurs, at its last position, not the
            // leftmost directory in the path. FirstOrDefault gives 0 when nothing matches.
            var firstSubDirIndex = _knownDirs.Select((dir => path.LastIndexOf(dir, StringComparison.OrdinalIgnoreCase))).FirstOrDefault((index => index != -1));
            // A result of 0 covers both no match and a match at the very start; either way the
            // path is cut after "/admin/", so "/x/admin/reports" becomes "/x/admin/".
            if (firstSubDirIndex > 0)
            {
                // Drops everything between "/admin/" and the known directory, so
                // "/x/admin/reports/5/css/site.css" becomes "/x/admin/css/site.css".
                return path.Substring(0, adminDirIndex + _adminDir.Length) + path.Substring(firstSubDirIndex + 1);
            }
            // if nothing in admin, then the admin's home page is expected
            return path.Substring(0, adminDirIndex + _adminDir.Length);
        }
    }
}
