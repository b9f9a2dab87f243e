/*
 * Joins query-string parts with '&'. An argument containing '=' is taken as a ready pair and
 * appended unescaped. Any other argument is a key whose value is the next argument, escaped with
 * Uri.EscapeDataString. Blank keys are skipped.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CaltaBex.Client
{
    public static class QueryStringBuilder
    {
        public static string BuildQuery(params string[] data)
        {
            var sb = new StringBuilder();
            using(var enumerator = ((IEnumerable<string>)data).GetEnumerator()) {
                while(enumerator.MoveNext()) {
                    var key = enumerator.Current;
                    if (String.IsNullOrWhiteSpace(key)) {
                        continue;
                    }
                    if (key.Contains("=")) {
                        if (sb.Length > 0) {
                            sb.Append('&');
                        }
                        sb.Append(key);
                    } else if (enumerator.MoveNext() && !String.IsNullOrWhiteSpace(enumerator.Current)) {
                        var value = enumerator.Current;
                        if (sb.Length > 0) {
                            sb.Append('&');
                        }
                        sb.Append(key);
                        sb.Append('=');
                        sb.Append(Uri.EscapeDataString(value));
                    }
                }
            }
            return sb.ToString();
        }
    }
}
