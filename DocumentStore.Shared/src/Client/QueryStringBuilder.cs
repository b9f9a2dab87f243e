/*
 * Joins arguments into a URL query string, reading them as alternating names and values. An
 * argument that already contains '=' is taken as a complete pair and copied as given; otherwise
 * the next argument is its value, escaped with Uri.EscapeDataString. Blank names are skipped, and
 * pairs with blank values are dropped. Example: BuildQuery("a", "x y", "b=1") gives "a=x%20y&b=1".
 */
namespace CaltaBex.Client
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    public static class QueryStringBuilder
    {
        public static string BuildQuery(params String[] data)
        {
            var sb = new StringBuilder();
            for (var e = ((IEnumerable<String>)data).GetEnumerator(); e.MoveNext(); )
            {
                var name = e.Current;
                if (!String.IsNullOrWhiteSpace(name))
                {
                    // A blank value is still consumed, so later entries keep their name/value
                    // positions. The separator goes only before a pair that is written.
                    if (name.Contains("="))
                    {
                        if (sb.Length > 0) sb.Append('&');
                        sb.Append(name);
                    }
                    else if (e.MoveNext() && !String.IsNullOrWhiteSpace(e.Current))
                    {
                        var value = e.Current;
                        if (sb.Length > 0) sb.Append('&');
                        sb.Append(name);
                        sb.Append('=');
                        sb.Append(Uri.EscapeDataString(value));
                    }
                }
            }

            return sb.ToString();
        }
    }
}
