/*
 * Helpers for building LINQ expression trees from JSON query values. They turn tokens into typed
 * constants and fold lists of filters with And or Or. They also build calls to the QueryMethods
 * helpers named ContainsId, Contains, ContainsAny, ContainsAll and GetLength.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Newtonsoft.Json.Linq;
using CaltaBex.Common;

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
            // A JSON null becomes a null constant of the target type. So does any token that isn't
            // a JValue or that holds no value.
            if (token.Type == JTokenType.Null)
            {
                return Expression.Constant(null, type);
            }

            var value = ((token as JValue).IfNotNull(x => x.Value));
            if (value == null)
            {
                return Expression.Constant(null, type);
            }

            // The raw value is converted to the target type so the constant's runtime value
            // matches its declared type.
            value = value.ToType(type);

            return Expression.Constant(value, type);
        }

        public static Expression Const<T>(this JToken token)
        {
            return Const(token, typeof(T));
        }

        public static Expression Convert(this Expression value, Type type)
        {
            // Array types are left unconverted, so the expression keeps its original type.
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

        public static Expression And<T>(this IEnumerable<T> filters, Func<T, Expression> build)
        {
            // Starts from true and combines with Expression.And, which evaluates every operand. An
            // empty list gives true, and filters a and b give (true And a) And b.
            return filters.Aggregate(
                ExpressionConst.True,
                (c, f) => Expression.And(c, build(f)));
        }

        public static Expression Or<T>(this IEnumerable<T> filters, Func<T, Expression> build)
        {
            // Starts from false, so an empty list matches nothing.
            return filters.Aggregate(
                ExpressionConst.False,
                (c, f) => Expression.Or(c, build(f)));
        }

        public static Expression Contains(this object[] values, Expression value, bool isId)
        {
            // For id lookups the values are cast to strings and passed as a string array.
            return QueryMethods.Call(
                isId ? "ContainsId" : "Contains",
                Expression.Constant(isId ? values.Cast<string>().ToArray() : values),
                value);
        }

        public static Expression ContainsAny(this Expression field, object[] values)
        {
            return QueryMethods.Call(
                "ContainsAny",
                Expression.Convert(field, typeof(object[])),
                Expression.Constant(values));
        }

        public static Expression ContainsAll(this Expression field, object[] values)
        {
            return QueryMethods.Call(
                "ContainsAll",
                Expression.Convert(field, typeof(object[])),
                Expression.Constant(values));
        }

        public static Expression Length(this Expression field)
        {
            return QueryMethods.Call(
                "GetLength",
                field);
        }
    }
}
