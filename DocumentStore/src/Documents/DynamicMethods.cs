/*
 * Builds a delegate that reads a name from a document of type T. Role and IUser use their Name
 * member. Any other type uses a public string property named Name, and failing that a public
 * string field named Name; reflection finds it once, outside the delegate. If neither exists, the
 * delegate returns an empty string.
 */
using System;
using System.Reflection;
using CaltaBex.Common;

namespace CaltaBex.Documents
{
    internal static class DynamicMethods
    {
        public static Func<T, string> CompileNameGetter<T>()
        {
            Type type = typeof(T);
            if (type == typeof(Role))
            {
                return doc => ((Role)(Object)doc).Name;
            }

            if (typeof(IUser).IsAssignableFrom(type))
            {
                return doc => ((IUser)(Object)doc).Name;
            }

            PropertyInfo pi = type.GetProperty("Name");
            if (pi != null && pi.PropertyType == typeof(string))
            {
                return doc => (string)pi.GetValue(doc, null);
            }

            FieldInfo fi = type.GetField("Name");
            if (fi != null && fi.FieldType == typeof(string))
            {
                return doc => (string)fi.GetValue(doc);
            }

            return doc => string.Empty;
        }
    }
}
