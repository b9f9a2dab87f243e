/*
 * Helpers that build LINQ expression trees for queries. JSON tokens become typed constants, lists
 * of filters fold into one boolean expression, and array tests become calls built by
 * QueryMethods.Call under a method name.
 */
using CaltaBex.Common;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Linq.Expressions;

namespace CaltaBex.Impl
{
	internal static class ExpressionExtensions
	{
		public static Expression Const(this JToken token, Property property)
		{
			return Const(token, property.Type);
		}

		public static Expression Const(this JToken token, Type type)
		{
			// JSON null, a token that is not a JValue (such as an object or array) and a JValue
			// holding null all yield a null constant of the requested type.
			if (token.Type == JTokenType.Null)
			{
				return Expression.Constant(null, type);
			}

			var value = (token as JValue).IfNotNull(x => x.Value);
			if (value == null)
			{
				return Expression.Constant(null, type);
			}

			value = value.ToType(type);

			return Expression.Constant(value, type);
		}

		public static Expression Const<T>(this JToken token)
		{
			return Const(token, typeof (T));
		}

		public static Expression Convert(this Expression value, Type type)
		{
			// Array targets are returned without a conversion node.
			if (type.IsArray)
			{
				return value;
			}

			return Expression.Convert(value, type);
		}

		public static Expression Not(this Expression e)
		{
			return Expression.Not(e);
		}

		public static Expression And<T>(this System.Collections.Generic.IEnumerable<T> filters, Func<T, Expression> build)
		{
			// Folds from True, so an empty list yields constant true; filters a and b give (True &
			// a) & b.
			return filters.Aggregate(ExpressionConst.True, (c, f) => Expression.And(c, build(f)));
		}

		public static Expression Or<T>(this System.Collections.Generic.IEnumerable<T> filters, Func<T, Expression> build)
		{
			// Folds from False, so an empty list yields constant false.
			return filters.Aggregate(ExpressionConst.False, (c, f) => Expression.Or(c, build(f)));
		}

		public static Expression Contains(this object[] values, Expression value, bool isId)
		{
			// Id lookups cast every value to string, so a non-string value throws
			// InvalidCastException here.
			var methodName = isId ? "ContainsId" : "Contains";
			var consts = isId
				? values.Cast<string>().ToArray()
				: values;

			return QueryMethods.Call(methodName, Expression.Constant(consts), value);
		}

		public static Expression ContainsAny(this Expression field, object[] values)
		{
			return QueryMethods.Call(
				"ContainsAny",
				Expression.Convert(field, typeof (object[])),
				Expression.Constant(values)
				);
		}

		public static Expression ContainsAll(this Expression field, object[] values)
		{
			return QueryMethods.Call(
				"ContainsAll",
				Expression.Convert(field, typeof (object[])),
				Expression.Constant(values)
				);
		}

		public static Expression Length(this Expression field)
		{
			return QueryMethods.Call(
				"GetLength",
				field
				);
		}
	}
}
