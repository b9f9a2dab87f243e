/*
 * Holds the runtime helpers that compiled filters call, together with the Property descriptor that
 * names a field and its type. Call finds a helper by name, caches its MethodInfo and converts each
 * argument expression to that helper's parameter type. The comparison helpers unwrap JSON values
 * before they compare, and Equal converts enum and DocumentId values to a common type first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using CaltaBex.Common;
using CaltaBex.Linq;
using Newtonsoft.Json.Linq;
using SmartAssembly.Attributes;

namespace CaltaBex.Impl
{
    internal sealed class Property
    {
        public readonly string Name;
        public readonly Type Type;

        public Property(string name, Type type)
        {
            Name = name;
            Type = type;
        }
    }

	/// <summary>
	/// QueryImpl refers to these helpers by their string names, so renaming a helper breaks the
	/// filters that call it.
	/// </summary>
	[DoNotObfuscateType]
	static class QueryMethods
	{
		/// <summary>
		/// A concurrent dictionary lets filters be built on several threads. Two threads that look
		/// up the same name store the same MethodInfo.
		/// </summary>
		static readonly IDictionary<string, MethodInfo> Methods = new ConcurrentDictionary<string, MethodInfo>();

		public static Expression Call(string name, params Expression[] args)
		{
			MethodInfo method;
			if (!Methods.TryGetValue(name, out method)) {
				method = typeof (QueryMethods).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public);
				Methods[name] = method;
			}
			var sig = method.GetParameters();
			// Each argument is converted to its parameter type, for example a typed field read to
			// object, so Expression.Call gets matching types.
			var arguments = args.Select((a, i) => a.Convert(sig[i].ParameterType)).ToArray();
			return Expression.Call(method, arguments);
		}

		public static int Compare(object x, object y)
		{
			// Null sorts before any value: Compare(null, 5) is -1 and Compare(null, null) is 0.
			if (x == null) {
				return y == null ? 0 : -1;
			}
			if (y == null) {
				return +1;
			}

			var valx = x as JValue;
			if (valx != null) {
				x = valx.Value;
			}
			var valy = y as JValue;
			if (valy != null) {
				y = valy.Value;
			}

			// CompareTo is used only when both runtime types are the same; mixed types are
			// compared as doubles below.
			var ix = x as IComparable;
			if (ix != null && x.GetType() == y.GetType()) {
				return ix.CompareTo(y);
			}

			var iy = y as IComparable;
			if (iy != null && x.GetType() == y.GetType()) {
				return -iy.CompareTo(x);
			}

			// case of mixed types
			var gx = (double)x.ToType(typeof(double));
			var gy = y.ToType(typeof(double));
			return gx.CompareTo(gy);
		}

		public static bool LessThan(object x, object y)
		{
			return Compare(x, y) < 0;
		}

		public static bool LessThanOrEqual(object x, object y)
		{
			return Compare(x, y) <= 0;
		}

		public static bool GreaterThan(object x, object y)
		{
			return Compare(x, y) > 0;
		}

		public static bool GreaterThanOrEqual(object x, object y)
		{
			return Compare(x, y) >= 0;
		}

		public static bool Equal(object x, object y)
		{
			if (x == null) {
				return y == null;
			}

			if (y == null) {
				return false;
			}

			// An enum compared with a non-enum converts the other value with ToEnum, so a stored
			// enum can be compared with its number or name as given in the selector.
			if (x is Enum && !(y is Enum)) {
				y = y.ToEnum(x.GetType());
			}

			if (y is Enum && !(x is Enum)) {
				x = x.ToEnum(y.GetType());
			}

			// A DocumentId compared with a string is compared by its string form.
			if (x is DocumentId && y is string) {
				x = (string) (DocumentId) x;
			} else if (y is DocumentId && x is string) {
				y = (string) (DocumentId) y;
			}

			return Object.Equals(x, y);
		}

		public static bool EqualIgnoreCase(object x, object y)
		{
			var sx = x as string;
			var sy = y as string;
			if (sx != null && sy != null) {
				// Only two strings are compared ignoring case; any other pair falls back to Equal.
				return String.Equals(sx, sy, StringComparison.InvariantCultureIgnoreCase);
			}
			return Equal(x, y);
		}

		public static bool Any(object source, Func<object, bool> predicate)
		{
			var array = source as Array;
			// A source that is not an array never matches.
			return array != null && array.Cast<object>().Any(predicate);
		}

		public static bool ContainsAny(object[] source, object[] values)
		{
			// True when at least one element of source equals, by Equal, one of the values.
			return source != null && source.Any(x => Contains(values, x));
		}

		public static bool ContainsAll(object[] source, object[] values)
		{
			return source != null && source.ContainsAll(values);
		}

		public static bool Contains(this object[] values, object value)
		{
			return values != null && values.Any(x => Equal(x, value));
		}

		public static bool ContainsId(this string[] values, string value)
		{
			// Identifiers are compared ordinally, ignoring case.
			return values.Any(x => String.Equals(x, value, StringComparison.OrdinalIgnoreCase));
		}

		public static bool RegexMatch(object value, object pattern)
		{
			var text = value.ToType<string>();
			var expr = pattern.ToType<string>();
			// Patterns always match case-insensitively.
			return Regex.IsMatch(text, expr, RegexOptions.IgnoreCase);
		}

		public static bool Like(object value, object pattern)
		{
			var text = value.ToType<string>();
			var expr = pattern.ToType<string>();
			return text.Like(expr);
		}

		public static int GetLength(object value)
		{
			var source = value as Array;
			// Anything that is not an array has length 0.
			return source == null ? 0 : source.Length;
		}

		public static object GetProperty(this JObject obj, Property property)
		{
			if (obj == null) {
				// A missing document or field gives the type's default, such as 0 for int or null
				// for a reference type.
				return GetDefaultValue(property.Type);
			}

			var jp = obj.Property(property.Name);
			if (jp == null) {
				return GetDefaultValue(property.Type);
			}

			var arr = jp.Value as JArray;
			if (arr != null) {
				var elemType = property.Type.GetElementType();
				// A JSON array becomes an object[] whose items are converted to the element type
				// of the declared array type.
				return arr.Values().Select(x => x.ToObject(elemType)).ToArray();
			} else {
				var value = (jp.Value as JValue).IfNotNull(x => x.Value);
				if (value == null) {
					// A JSON null is treated like a missing field.
					return GetDefaultValue(property.Type);
				}
				return value.ToType(property.Type);
			}
		}

		private static object GetDefaultValue(Type type)
		{
			if (type == null) {
				return null;
			}
			return type.IsValueType ? Activator.CreateInstance(type) : null;
		}
	}
}
