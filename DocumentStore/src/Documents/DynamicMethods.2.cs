/*
 * Builds a delegate that reads a document's name. Role and IUser instances are read through their
 * Name members. Other types use a public string Name property, or failing that a public string
 * Name field, found once by reflection. When neither exists, the delegate returns an empty string.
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
            var type = typeof(T);

            if (type == typeof(Role))
            {
                return doc => ((Role)(object)doc).Name;
            }

            if (typeof(IUser).IsAssignableFrom(type))
            {
                return doc => ((IUser)(object)doc).Name;
            }

            var pi = type.GetProperty("Name");
            if (pi != null && pi.PropertyType == typeof(string))
            {
                return doc => (string)pi.GetValue(doc, null);
            }

            var fi = type.GetField("Name");
            if (fi != null && fi.FieldType == typeof(string))
            {
                return doc => (string)fi.GetValue(doc);
            }

            return _ => string.Empty;
        }
    }
}
