// Stand-in for Katana's static files (Microsoft.Owin.StaticFiles, .ContentTypes and
// Microsoft.Owin.FileSystems): files from a folder, with default files and content types.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.FileSystems;
using Microsoft.Owin.StaticFiles;
using Microsoft.Owin.StaticFiles.ContentTypes;

namespace Microsoft.Owin.FileSystems
{
    public interface IFileSystem
    {
        /// <summary>The file or directory at the path below the root, or null.</summary>
        FileSystemInfo Find(string subpath);
    }

    public sealed class PhysicalFileSystem : IFileSystem
    {
        readonly string _root;

        public PhysicalFileSystem(string root)
        {
            _root = Path.GetFullPath(root);
        }

        public FileSystemInfo Find(string subpath)
        {
            var full = Path.GetFullPath(Path.Combine(_root, (subpath ?? string.Empty).TrimStart('/')));
            if (!full.StartsWith(_root, StringComparison.Ordinal)) return null;
            if (File.Exists(full)) return new FileInfo(full);
            if (Directory.Exists(full)) return new DirectoryInfo(full);
            return null;
        }
    }
}

namespace Microsoft.Owin.StaticFiles.ContentTypes
{
    public interface IContentTypeProvider
    {
        bool TryGetContentType(string subpath, out string contentType);
    }

    public class FileExtensionContentTypeProvider : IContentTypeProvider
    {
        public FileExtensionContentTypeProvider()
        {
            // Only these few extensions are known, far fewer than the long built-in table of
            // Katana's provider. A file of any other type is passed down the pipeline instead of
            // being served.
            Mappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { ".htm", "text/html" }, { ".html", "text/html" }, { ".css", "text/css" }, { ".js", "application/javascript" },
                { ".json", "application/json" }, { ".xml", "text/xml" }, { ".txt", "text/plain" }, { ".csv", "text/csv" },
                { ".png", "image/png" }, { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" }, { ".gif", "image/gif" },
                { ".svg", "image/svg+xml" }, { ".ico", "image/x-icon" }, { ".bmp", "image/bmp" }, { ".pdf", "application/pdf" },
                { ".zip", "application/zip" }, { ".ttf", "application/x-font-ttf" }, { ".eot", "application/vnd.ms-fontobject" },
                { ".woff", "application/font-woff" }, { ".map", "text/plain" },
            };
        }

        public IDictionary<string, string> Mappings { get; private set; }

        public bool TryGetContentType(string subpath, out string contentType)
        {
            return Mappings.TryGetValue(Path.GetExtension(subpath ?? string.Empty), out contentType);
        }
    }
}

namespace Microsoft.Owin.StaticFiles
{
    public sealed class DefaultFilesOptions
    {
        public DefaultFilesOptions()
        {
            DefaultFileNames = new List<string> { "default.htm", "default.html", "index.htm", "index.html" };
        }

        public IList<string> DefaultFileNames { get; set; }
    }

    public sealed class StaticFileOptions
    {
        public StaticFileOptions()
        {
            ContentTypeProvider = new FileExtensionContentTypeProvider();
        }

        public IContentTypeProvider ContentTypeProvider { get; set; }
    }

    public sealed class FileServerOptions
    {
        public FileServerOptions()
        {
            DefaultFilesOptions = new DefaultFilesOptions();
            StaticFileOptions = new StaticFileOptions();
        }

        public bool EnableDefaultFiles { get; set; }
        public IFileSystem FileSystem { get; set; }
        public PathString RequestPath { get; set; }
        public DefaultFilesOptions DefaultFilesOptions { get; private set; }
        public StaticFileOptions StaticFileOptions { get; private set; }
    }
}

namespace Owin
{
    public static class FileServerExtensions
    {
        /// <summary>
        /// GET and HEAD requests for a file, or for a folder holding a default file, are answered
        /// with it; files of an unknown type, and everything else, go on down the pipeline.
        /// </summary>
        public static IAppBuilder UseFileServer(this IAppBuilder app, FileServerOptions options)
        {
            // Unlike Katana's file server, this stub sends no Content-Length, Last-Modified or
            // ETag, gives no 304 or range answers, and writes no body for HEAD. It also serves a
            // folder's default file directly, where Katana first redirects a folder path lacking
            // its trailing slash.
            return app.Use(async (ctx, next) =>
            {
                PathString subpath;
                var method = ctx.Request.Method;
                if ((method == "GET" || method == "HEAD") && ctx.Request.Path.StartsWithSegments(options.RequestPath, out subpath))
                {
                    var found = options.FileSystem.Find(subpath.Value);
                    if (found is DirectoryInfo && options.EnableDefaultFiles)
                        found = options.DefaultFilesOptions.DefaultFileNames
                            .Select(name => options.FileSystem.Find(subpath.Value.TrimEnd('/') + "/" + name))
                            .FirstOrDefault(f => f is FileInfo);
                    string contentType;
                    var file = found as FileInfo;
                    if (file != null && options.StaticFileOptions.ContentTypeProvider.TryGetContentType(file.Name, out contentType))
                    {
                        ctx.Response.ContentType = contentType;
                        if (method == "GET")
                            using (var stream = file.OpenRead()) await stream.CopyToAsync(ctx.Response.Body);
                        return;
                    }
                }
                await next();
            });
        }
    }
}
