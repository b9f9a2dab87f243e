/*
 * Compiles helper methods that filter expression trees call at run time to read fields from JSON
 * documents and to compare, match and search the values they find. QueryMethods.Call finds a
 * helper by name, adapts each argument expression to that helper's parameter type, and emits a
 * call node. The comparison and equality helpers first unwrap JValue wrappers and line up
 * mismatched types such as enums against raw values or DocumentId against strings. GetProperty
 * turns a missing or null field into the default of the expected type, so later comparisons never
 * see an absent field.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Newtonsoft.Json.Linq;
using CaltaBex.Common;
using CaltaBex.Linq;
using QueryMethods_ = CaltaBex.Linq.QueryMethods;

namespace CaltaBex.Impl
{
	/// <summary>
	/// A field name paired with the CLR type its value is converted to when read from a document.
	/// </summary>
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

	[SmartAssembly.Attributes.DoNotObfuscateType]
	static class QueryMethods
	{
		/// <summary>
		/// Caches each looked-up helper by name and is shared by all threads building filters, so
		/// it is a concurrent dictionary.
		/// </summary>
		static readonly IDictionary<string, MethodInfo> Methods = new ConcurrentDictionary<string, MethodInfo>();

		public static Expression Call(string name, params Expression[] args)
		{
			MethodInfo mtd;
			if (!Methods.TryGetValue(name, out mtd))
			{
				// The name must match exactly one method on this class: Type.GetMethod throws for
				// overloaded names, and a name it cannot find leaves mtd null.
				mtd = typeof(QueryMethods).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public);
				Methods[name] = mtd;
			}
			var sig = mtd.GetParameters();
			// Argument i is converted to parameter i's type, so args must be given in the helper's
			// parameter order.
			var vs = args.Select((a, i) => a.Convert(sig[i].ParameterType)).ToArray();
			return Expression.Call(mtd, vs);
		}

		public static int Compare(object x, object y)
		{
			// Null sorts before any value, and two nulls are equal.
			if (x == null)
				return y == null ? 0 : -1;

			if (y == null)
				return 1;

			var jx = x as JValue;
			if (jx != null)
				x = jx.Value;

			var jy = y as JValue;
			if (jy != null)
				y = jy.Value;

			// CompareTo is used only when both runtime types are the same; an int against a long
			// or a double is compared as doubles below.
			var ax = x as IComparable;
			if (ax != null && x.GetType() == y.GetType())
				return ax.CompareTo(y);

			var ay = y as IComparable;
			if (ay != null && x.GetType() == y.GetType())
				return -ay.CompareTo(x);

			// Mixed types, for example an int 5 against a double 5.5, are both turned into
			// doubles, giving 5.0 < 5.5.
			return ((double)x.ToType(typeof(double))).CompareTo(y.ToType(typeof(double)));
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
			if (ReferenceEquals(x, null))
				return ReferenceEquals(y, null);

			if (ReferenceEquals(y, null))
				return false;

			// An enum on one side turns the other side into that enum type, so a stored raw value
			// can equal an enum constant.
			if (x is Enum && !(y is Enum))
				y = y.ToEnum(x.GetType());
			if (y is Enum && !(x is Enum))
				x = x.ToEnum(y.GetType());

			if (x is DocumentId && y is string)
				x = (string)(DocumentId)x;
			else if (y is DocumentId && x is string)
				y = (string)(DocumentId)y;

			return object.Equals(x, y);
		}

		public static bool EqualIgnoreCase(object x, object y)
		{
			var sx = x as string;
			var sy = y as string;

			if (sx != null && sy != null)
				return string.Equals(sx, sy, StringComparison.InvariantCultureIgnoreCase);

			return Equal(x, y);
		}

		public static bool Any(object source, Func<object, bool> predicate)
		{
			// Returns false when the source is not an array, such as a missing or scalar field.
			var array = source as Array;
			if (array == null)
				return false;

			return array.Cast<object>().Any(predicate);
		}

		public static bool ContainsAny(object[] source, object[] values)
		{
			return source != null && source.Any(x => Contains(values, x));
		}

		public static bool ContainsAll(object[] source, object[] values)
		{
			return source != null && QueryMethods_.ContainsAll((IEnumerable<object>)source, (IEnumerable<object>)values);
		}

		public static bool Contains(this object[] values, object value)
		{
			return values != null && values.Any(x => Equal(x, value));
		}

		public static bool ContainsId(this string[] values, string value)
		{
			return values.Any(x => string.Equals(x, value, StringComparison.OrdinalIgnoreCase));
		}

		static readonly TimeSpan RegexMatchTimeout = TimeSpan.FromSeconds(2);

		public static bool RegexMatch(object value, object pattern)
		{
			var s = value.ToType<string>();
			var r = pattern.ToType<string>();
			// Matching ignores case and gives up after RegexMatchTimeout.
			return System.Text.RegularExpressions.Regex.IsMatch(s, r, System.Text.RegularExpressions.RegexOptions.IgnoreCase, RegexMatchTimeout);
		}

		public static bool Like(object value, object pattern)
		{
			var s = value.ToType<string>();
			var p = pattern.ToType<string>();
			return QueryMethods_.Like(s, p);
		}

		public static int GetLength(object value)
		{
			var array = value as Array;
			// Anything that is not an array has length 0.
			return array != null ? array.Length : 0;
		}

		public static object GetProperty(this JObject obj, Property property)
		{
			// A null object or missing field gives the type's default, for example 0 for int and
			// null for string.
			if (obj == null)
				return GetDefaultValue(property.Type);

			var prop = obj.Property(property.Name);
			if (prop == null)
				return GetDefaultValue(property.Type);

			var a = prop.Value as JArray;
			if (a != null)
			{
				var elemType = property.Type.GetElementType() ?? typeof(object);
				// Array values become an object[] whose items are converted to the element type,
				// or left as objects if the target type is not an array.
				return (from x in a.Values() select x.ToObject(elemType)).ToArray();
			}

			var value = (prop.Value as JValue).IfNotNull(x => x.Value);
			if (value == null)
				return GetDefaultValue(property.Type);

			return value.ToType(property.Type);
		}

		static object GetDefaultValue(Type type)
		{
			if (type == null)
				return null;

			// Value types get their zero instance; reference types get null.
			return type.IsValueType ? Activator.CreateInstance(type) : null;
		}
	}
}
