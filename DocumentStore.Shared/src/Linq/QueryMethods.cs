/*
 * Extension methods for writing query predicates; the filter translator recognises them by name.
 * Id, CreatedBy and ModifiedBy only stand for stored metadata and throw if they are actually run.
 * The others also run in memory with the usual LINQ meaning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CaltaBex.Common;

namespace CaltaBex.Linq
{
    // Methods for specifying properties to query.
    public static class QueryMethods
    {
        public static DocumentId Id<T>(this T document)
        {
            throw new NotImplementedException("This method is not intended to be called from user code.");
        }

        public static string CreatedBy<T>(this T document)
        {
            throw new NotImplementedException("This method is not intended to be called from user code.");
        }

        public static string ModifiedBy<T>(this T document)
        {
            throw new NotImplementedException("This method is not intended to be called from user code.");
        }

        public static bool In<T>(this T value, IEnumerable<T> values)
        {
            return values.Contains(value);
        }

        public static bool NotIn<T>(this T value, IEnumerable<T> values)
        {
            return !values.Contains(value);
        }

        public static bool ContainsAll<T>(this IEnumerable<T> source, IEnumerable<T> values)
        {
            return values.All(v => source.Contains(v));
        }

        public static bool ContainsAny<T>(this IEnumerable<T> source, IEnumerable<T> values)
        {
            return source.Any(s => values.Contains(s));
        }

        /// <summary>
        /// In-memory matching here ignores case.
        /// </summary>
        public static bool RegexMatch(this string value, string pattern)
        {
            return Regex.IsMatch(value, pattern, RegexOptions.IgnoreCase);
        }

        public static bool Like(this string value, string toFind)  
        {
            // Regex metacharacters in the pattern are escaped first. Then _ becomes any single
            // character and % becomes any run of characters. \A and \z anchor the whole string,
            // and Singleline lets the wildcards match line breaks. For "a_c%", "abcde" matches and
            // "xabc" does not.
            string escapedStr = new Regex(@"\.|\$|\^|\{|\[|\(|\||\)|\*|\+|\?|\\").Replace(toFind, ch => @"\" + ch);

            return new Regex(
                "\\A" + escapedStr.Replace('_', '.').Replace("%", ".*") + "\\z",
                RegexOptions.Singleline).IsMatch(value);
        }

        /// <summary>
        /// Reads every stored document through Scan and yields its Value.
        /// </summary>
        public static IEnumerable<T> AsEnumerable<T>(this IDocumentCollection<T> collection)
        {
            return (from t in collection.Scan() select t.Value);
        }
    }
}
