/*
 * Joins URL path segments with "/", skipping null or empty segments and trimming each segment's
 * trailing slashes.
 */
using System;
using System.Linq;

namespace CaltaBex.Client
{
    internal static class PathHelper
    {
        public static string Join(params string[] path)
        {
            return string.Join("/", path.Where(s => !string.IsNullOrEmpty(s)).Select(s => s.TrimEnd('/')).ToArray());
        }
    }
}
