/*
 * Finds the element type of a sequence type by searching for the IEnumerable<T> it implements:
 * arrays first, then generic arguments, then interfaces, then base classes in turn.
 * GetSequenceElementType returns the type itself when none is found, and string is never treated
 * as a sequence.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

namespace CaltaBex.Linq {
    internal static class TypeExtensions {

        internal static Type GetSequenceElementType(this Type type) {
            var ienumerable = FindIEnumerable(type);
            return (ienumerable != null) ? ienumerable.GetGenericArguments()[0] : type;
        }

        private static Type FindIEnumerable(this Type type) {
            // string is excluded so it is not read as a sequence of char.
            if (type == null || type == typeof(string))
                return null;
            if (type.IsArray)
                return typeof (IEnumerable<>).MakeGenericType(type.GetElementType());
            // Tries each generic argument T in order and takes the first whose IEnumerable<T> the
            // type implements; for Dictionary<K,V> neither argument matches, so the search falls
            // through to interfaces.
            if (type.IsGenericType) {
                var result = type.GetGenericArguments()
                       .Select(a => new { arg = a, type = typeof(IEnumerable<>).MakeGenericType(a) })
                       .Where(a => a.type.IsAssignableFrom(type)).Select(a => a.type).FirstOrDefault();
                if (result != null) return result;
            }
            var list = type.GetInterfaces();
            if (list.Length > 0) {
                var result = list.Select(i => new { type = i, result = FindIEnumerable(i) })
                       .Where(a => a.result != null).Select(a => a.result).FirstOrDefault();
                if (result != null) return result;
            }
            // Base types are searched last, stopping before object.
            return type.BaseType != null && type.BaseType != typeof(object) ? FindIEnumerable(type.BaseType) : null;
        }
    }
}
