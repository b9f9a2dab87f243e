/*
 * Turns a LINQ predicate expression into a JSON filter object made of property names and
 * $-prefixed operators. Translate first folds locally computable sub-trees into constants with
 * PartialEvaluator and passes the result through ExpressionNormalizer. TranslateImpl then walks
 * the tree recursively: logical nodes become $and, $or and $not around their translated children,
 * comparisons go to Compare, and method calls are dispatched by name to the Build* helpers. Each
 * leaf gets its property name from ResolvePropertyChain and its value from Make or MakeArray. A
 * shape that is not recognised ends in the ArgumentException built by NotSupported.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Newtonsoft.Json.Linq;
using CaltaBex.Common;

namespace CaltaBex.Linq
{
    internal static class FilterTranslator
    {
        public static JObject Translate(Expression expression)
        {
            if (expression == null)
            {
                throw new ArgumentNullException("expression");
            }

            // Evaluation must come before translation, because captured variables and computed
            // values such as a local list only become ConstantExpression nodes here. The helpers
            // below cast value operands straight to ConstantExpression.
            expression = PartialEvaluator.Evaluate(expression);
            expression = ExpressionNormalizer.Normalize(expression);
            return TranslateImpl(expression);
        }

        private static JObject TranslateImpl(Expression expression)
        {
            switch (expression.NodeType)
            {
                // A lambda and the Quote around it are both unwrapped, so a quoted predicate taken
                // from a Where call can be passed in directly.
                case ExpressionType.Lambda:
                    return TranslateImpl(((LambdaExpression) expression).Body);

                case ExpressionType.Quote:
                    return TranslateImpl(((UnaryExpression) expression).Operand);

                // The bitwise and short-circuit forms map to the same operator. Each side is
                // translated on its own, so a && b && c gives nested $and arrays of two entries
                // each.
                case ExpressionType.And:
                case ExpressionType.AndAlso:
                    {
                        BinaryExpression e = (BinaryExpression)expression;
                        JObject left = TranslateImpl(e.Left);
                        JObject right = TranslateImpl(e.Right);
                        return Make("$and", new JArray(left, right));
                    }

                case ExpressionType.Or:
                case ExpressionType.OrElse:
                    {
                        BinaryExpression e = (BinaryExpression) expression;
                        JObject left = TranslateImpl(e.Left);
                        JObject right = TranslateImpl(e.Right);
                        return Make("$or", new JArray(left, right));
                    }

                // Not wraps the whole translated operand, so !x.Done gives {"$not": {"Done":
                // true}}.
                case ExpressionType.Not:
                    {
                        JObject o = TranslateImpl(((UnaryExpression) expression).Operand);
                        return Make("$not", o);
                    }

                case ExpressionType.Equal:
                case ExpressionType.GreaterThan:
                case ExpressionType.GreaterThanOrEqual:
                case ExpressionType.LessThan:
                case ExpressionType.LessThanOrEqual:
                case ExpressionType.NotEqual:
                    return Compare((BinaryExpression) expression);

                // Only a bool constant is accepted here, as partial evaluation leaves for x =>
                // true. True becomes an empty object and false becomes {"_id": -1}; any other
                // constant falls through to NotSupported.
                case ExpressionType.Constant:
                    {
                        ConstantExpression constantExpression = (ConstantExpression) expression;
                        if (constantExpression.Value is bool)
                        {
                            return (bool)constantExpression.Value ? new JObject() : Make("_id", -1);
                        }
                    }
                    break;

                case ExpressionType.Call:
                    return BuildCall((MethodCallExpression) expression);

                // A bare member used as a condition, such as x => x.Active, becomes {"Active":
                // true}.
                case ExpressionType.MemberAccess:
                    return Make(ResolvePropertyChain(expression), true);
            }

            throw NotSupported(expression);
        }

        /// <summary>
        /// Builds {property: value} for a comparison. After Swap the property is on the left and
        /// the constant on the right. Equality keeps the raw constant, so x.Age == 5 gives {"Age":
        /// 5}. Each other operator wraps it: 5 &lt; x.Age is swapped to x.Age &gt; 5 and gives
        /// {"Age": {"$gt": 5}}.
        /// </summary>
        private static JObject Compare(BinaryExpression expression)
        {
            BinaryExpression normalizedExpression = Swap(expression);

            object constant = ((ConstantExpression) normalizedExpression.Right).Value;

            switch (normalizedExpression.NodeType)
            {
                case ExpressionType.LessThan:
                    constant = Make("$lt", constant);
                    break;

                case ExpressionType.LessThanOrEqual:
                    constant = Make("$lte", constant);
                    break;

                case ExpressionType.GreaterThan:
                    constant = Make("$gt", constant);
                    break;

                case ExpressionType.GreaterThanOrEqual:
                    constant = Make("$gte", constant);
                    break;

                case ExpressionType.NotEqual:
                    constant = Make("$ne", constant);
                    break;
            }

            // Special case for comparisons on x.Length
            string property;
            // For an array Length, the operator object is nested under $size on the array itself,
            // so x.Tags.Length > 2 gives {"Tags": {"$size": {"$gt": 2}}}.
            if (normalizedExpression.Left.NodeType == ExpressionType.ArrayLength)
            {
                property = ResolvePropertyChain(((UnaryExpression) normalizedExpression.Left).Operand);
                constant = Make("$size", constant);
            }
            else
            {
                property = ResolvePropertyChain(normalizedExpression.Left);
            }

            return Make(property, constant);
        }

        /// <summary>
        /// Dispatch is by method name only, not by declaring type, so any method called Contains or
        /// Any reaches the same builder. The builders then read Arguments by position.
        /// </summary>
        private static JObject BuildCall(MethodCallExpression expression)
        {
            switch (expression.Method.Name)
            {
                case "Any":
                    return BuildAny(expression);

                case "All":
                    return BuildAll(expression);

                case "In":
                    return BuildIn(expression);

                case "NotIn":
                    return BuildNotIn(expression);

                case "Contains":
                    return BuildContains(expression);

                case "ContainsAll":
                    return BuildContainsAll(expression);

                case "ContainsAny":
                    return BuildContainsAny(expression);

                case "RegexMatch":
                    return BuildRegex(expression);

                case "Like":
                    return BuildLike(expression);

                case "Equals":
                    return BuildEquals(expression);

                default:
                    throw NotSupported(expression);
            }
        }

        /// <summary>
        /// Handles string.Equals in both the instance form a.Equals(b) and the static form
        /// string.Equals(a, b), with the property on either side. It first tries the first operand
        /// as the property and, if that operand is not a property, swaps the roles. So
        /// string.Equals("a", x.Name) still gives {"Name": {"$eq": "a"}}.
        /// </summary>
        private static JObject BuildEquals(MethodCallExpression expression)
        {
            MethodInfo method = expression.Method;

            if (method.DeclaringType == typeof(string))
            {
                string property = method.IsStatic
                                    ? ResolvePropertyChain(expression.Arguments[0])
                                    : ResolvePropertyChain(expression.Object);

                string value;
                if (property != null)
                {
                    value = method.IsStatic
                                ? ToString(expression.Arguments[1])
                                : ToString(expression.Arguments[0]);
                }
                else
                {
                    property = method.IsStatic
                                   ? ResolvePropertyChain(expression.Arguments[1])
                                   : ResolvePropertyChain(expression.Arguments[0]);

                    value = method.IsStatic
                                ? ToString(expression.Arguments[0])
                                : ToString(expression.Object);
                }

                // A comparison argument is present when the method has one more parameter than the
                // two-string overload: three for the static form, two for the instance form. Only
                // the three IgnoreCase comparisons choose $eqi; any other comparison, or none,
                // gives $eq.
                if (method.GetParameters().Length == (method.IsStatic ? 3 : 2))
                {
                    StringComparison comparison = ToType<StringComparison>(
                        method.IsStatic
                            ? expression.Arguments[2]
                            : expression.Arguments[1]);

                    switch (comparison)
                    {
                        case StringComparison.CurrentCultureIgnoreCase:
                        case StringComparison.InvariantCultureIgnoreCase:
                        case StringComparison.OrdinalIgnoreCase:
                            return Make(property, Make("$eqi", value));
                    }
                }

                return Make(property, Make("$eq", value));
            }

            throw NotSupported(expression);
        }

        /// <summary>
        /// Both helpers need the operand to be a ConstantExpression already, which partial
        /// evaluation provides for captured values.
        /// </summary>
        private static T ToType<T>(Expression expression)
        {
            return ((ConstantExpression) expression).Value.ToType<T>();
        }

        private static string ToString(Expression expression)
        {
            return ((ConstantExpression) expression).Value.ToType<string>();
        }

        private static JObject BuildRegex(MethodCallExpression expression)
        {
            string property = ResolvePropertyChain(expression.Arguments[0]);
            if (property == null)
            {
                throw NotSupported(expression);
            }

            string pattern = ToString(expression.Arguments[1]);

            return Make(property, Make("$regex", pattern));
        }

        /// <summary>
        /// The pattern is read with the invariant culture, so a non-string constant is formatted
        /// the same way on every machine. The text is then sent unchanged under $like.
        /// </summary>
        private static JObject BuildLike(MethodCallExpression expression)
        {
            string property = ResolvePropertyChain(expression.Arguments[0]);
            if (property == null)
            {
                throw NotSupported(expression);
            }

            string toFind = Convert.ToString(
                ((ConstantExpression) expression.Arguments[1]).Value,
                CultureInfo.InvariantCulture);

            return Make(property, Make("$like", toFind));
        }

        /// <summary>
        /// Any with one parameter is the bare source.Any(), and it tests that the array is not
        /// empty: {"Tags": {"$not": {"$size": 0}}}. With a predicate, the lambda is translated
        /// recursively and its own parameter resolves to "$this". So x.Tags.Any(t =&gt; t == "a")
        /// gives {"Tags": {"$elemMatch": {"$this": "a"}}}.
        /// </summary>
        private static JObject BuildAny(MethodCallExpression expression)
        {
            string property = ResolvePropertyChain(expression.Arguments[0]);
            if (property == null)
            {
                throw NotSupported(expression);
            }

            int numParameters = expression.Method.GetParameters().Length;
            switch (numParameters)
            {
                case 1:
                    // Equivalent to NOT size = 0.
                    return Make(property, Make("$not", Make("$size", 0)));

                case 2:
                    JObject elemMatch = TranslateImpl(expression.Arguments[1]);
                    return Make(property, Make("$elemMatch", elemMatch));

                default:
                    throw NotSupported(expression);
            }
        }

        /// <summary>
        /// All is routed here so it fails with the same "Unsupported where clause" message as any
        /// other unhandled shape.
        /// </summary>
        private static JObject BuildAll(MethodCallExpression expression)
        {
            throw NotSupported(expression);
        }

        /// <summary>
        /// In and NotIn are extension calls, so Arguments[0] is the value being tested and
        /// Arguments[1] is the set. For example, x.Status.In(new[] {1, 2}) gives {"Status": {"$in":
        /// [1, 2]}}.
        /// </summary>
        private static JObject BuildIn(MethodCallExpression expression)
        {
            string property = ResolvePropertyChain(expression.Arguments[0]);
            if (property == null)
            {
                throw NotSupported(expression);
            }

            object values = InValues(expression);
            return Make(property, Make("$in", values));
        }

        private static JObject BuildNotIn(MethodCallExpression expression)
        {
            string property = ResolvePropertyChain(expression.Arguments[0]);
            if (property == null)
            {
                throw NotSupported(expression);
            }

            object values = InValues(expression);
            return Make(property, Make("$nin", values));
        }

        /// <summary>
        /// The set is either a constant array, copied into a JSON array, or a further query call,
        /// which becomes a projection object instead of a literal list.
        /// </summary>
        private static object InValues(MethodCallExpression expression)
        {
            Expression source = expression.Arguments[1];
            if (source.NodeType == ExpressionType.Constant)
            {
                ConstantExpression constantExpression = (ConstantExpression)source;
                Array array = (constantExpression.Value as Array);
                return MakeArray(array.Cast<object>().ToArray());
            }

            MethodCallExpression methodCallExpression = (source as MethodCallExpression);
            if (methodCallExpression != null)
            {
                return BuildProjection(methodCallExpression);
            }

            throw NotSupported(expression);
        }

        /// <summary>
        /// Describes a sub-query instead of values. Distinct wraps the projection of its own source
        /// call. Select and SelectMany give "&lt;collection name&gt;.&lt;property&gt;", built from
        /// the source element type and the selector lambda body.
        /// </summary>
        private static object BuildProjection(MethodCallExpression call)
        {
            if (call == null)
            {
                throw new ArgumentNullException("call");
            }

            switch (call.Method.Name)
            {
                case "Distinct": return Make("$distinct", BuildProjection(call.Arguments[0] as MethodCallExpression));
                case "SelectMany": return Make("$selectMany", ResolveSelectChain(call));
                case "Select": return Make("$select", ResolveSelectChain(call));
            }
            throw NotSupported(call);
        }

        /// <summary>
        /// Arguments[0] is the source sequence, whose element type picks the collection name.
        /// Arguments[1] is the selector, which may arrive quoted.
        /// </summary>
        private static string ResolveSelectChain(MethodCallExpression call)
        {
            string value = Conventions.GetCollectionName(TypeExtensions.GetSequenceElementType(call.Arguments[0].Type));
            Expression expression = ((LambdaExpression)Unquote(call.Arguments[1])).Body;
            return (value + "." + ResolvePropertyChain(expression));
        }

        private static Expression Unquote(this Expression e)
        {
            if (e.NodeType != ExpressionType.Quote)
            {
                return e;
            }
            return ((UnaryExpression)e).Operand;
        }

        /// <summary>
        /// There are two shapes. x.Tags.Contains("a") gives {"Tags": {"$in": ["a"]}}. For
        /// names.Contains(x.Name), where Arguments[0] or Object is the collection, the result is
        /// {"Name": {"$in": [...names]}}.
        /// </summary>
        private static JObject BuildContains(MethodCallExpression expression)
        {
            // An instance Contains, as on a List<T>, has the collection in Object; a string's
            // Contains is not a collection test.
            var arguments = expression.Object != null && expression.Object.Type != typeof(string)
                ? new[] { expression.Object }.Concat(expression.Arguments).ToList() : expression.Arguments.ToList();
            // A property at index 0 means the first shape. The single constant at index 1 is then
            // wrapped into a one-element array by MakeArray.
            string property = ResolvePropertyChain(arguments[0]);
            if (property != null)
            {
                object constant = ((ConstantExpression)arguments[1]).Value;
                return Make(property, Make("$in", MakeArray(constant)));
            }

            // Otherwise the collection is the constant at index 0 and the property is the tested
            // item. Here any IEnumerable is accepted, not only arrays.
            property = ResolvePropertyChain(arguments[1]);
            if (property == null)
            {
                throw NotSupported(expression);
            }

            var array = (System.Collections.IEnumerable)((ConstantExpression)arguments[0]).Value;
            object[] values = array.Cast<object>().ToArray();
            return Make(property, Make("$in", MakeArray(values)));
        }

        /// <summary>
        /// Every listed value is sent under $all. BuildContainsAny below has the same shape and
        /// differs only in emitting $in.
        /// </summary>
        private static JObject BuildContainsAll(MethodCallExpression expression)
        {
            string property = ResolvePropertyChain(expression.Arguments[0]);
            if (property == null)
            {
                throw NotSupported(expression);
            }

            Array array = (Array)((ConstantExpression)expression.Arguments[1]).Value;
            object[] values = array.Cast<object>().ToArray();

            return Make(property, Make("$all", MakeArray(values)));
        }

        private static JObject BuildContainsAny(MethodCallExpression expression)
        {
            string property = ResolvePropertyChain(expression.Arguments[0]);
            if (property == null)
            {
                throw NotSupported(expression);
            }

            Array array = (Array)((ConstantExpression) expression.Arguments[1]).Value;
            object[] values = array.Cast<object>().ToArray();

            return Make(property, Make("$in", MakeArray(values)));
        }

        /// <summary>
        /// Puts a comparison into property-operator-constant order. It is left as is when the right
        /// side is already a constant or the left side already resolves to a property. Otherwise
        /// the operands are exchanged and the operator mirrored: c &lt; x.A becomes x.A &gt; c,
        /// while == and != keep their kind.
        /// </summary>
        private static BinaryExpression Swap(BinaryExpression e)
        {
            if (e.Right.NodeType == ExpressionType.Constant)
            {
                // We're already in a good shape.
                return e;
            }

            if (ResolvePropertyChain(e.Left) != null)
            {
                return e;
            }

            switch (e.NodeType)
            {
                case ExpressionType.Equal:
                    return Expression.Equal(e.Right, e.Left);

                case ExpressionType.NotEqual:
                    return Expression.NotEqual(e.Right, e.Left);

                case ExpressionType.LessThan:
                    return Expression.GreaterThan(e.Right, e.Left);

                case ExpressionType.LessThanOrEqual:
                    return Expression.GreaterThanOrEqual(e.Right, e.Left);

                case ExpressionType.GreaterThan:
                    return Expression.LessThan(e.Right, e.Left);

                case ExpressionType.GreaterThanOrEqual:
                    return Expression.LessThanOrEqual(e.Right, e.Left);
            }

            throw new NotSupportedException();
        }

        /// <summary>
        /// Resolves a single property name, or returns null when the expression is not one. A
        /// parameter itself is "$this", and the QueryMethods markers Id, CreatedBy and ModifiedBy
        /// map to reserved names. One conversion layer is removed, so (object)x.Age or a nullable
        /// conversion still resolves to "Age". Only members read directly from a parameter are
        /// accepted, so x.Address.City gives null.
        /// </summary>
        private static string ResolvePropertyChain(Expression expression)
        {
            // Special cases: $this, _id, _createdBy, _modifiedBy
            if (expression is ParameterExpression)
            {
                return "$this";
            }

            MethodCallExpression methodCallExpression = (expression as MethodCallExpression);
            if ((methodCallExpression != null) && (methodCallExpression.Method.DeclaringType == typeof(QueryMethods)))
            {
                if (methodCallExpression.Method.Name == "Id")
                {
                    return "_id";
                }

                if (methodCallExpression.Method.Name == "CreatedBy")
                {
                    return "_createdBy";
                }

                if (methodCallExpression.Method.Name == "ModifiedBy")
                {
                    return "_modifiedBy";
                }
            }

            if ((expression.NodeType == ExpressionType.Convert) || (expression.NodeType == ExpressionType.ConvertChecked))
            {
                expression = ((UnaryExpression) expression).Operand;
            }

            MemberExpression memberExpression = (expression as MemberExpression);
            if ((memberExpression == null) || (memberExpression.Expression.NodeType != ExpressionType.Parameter))
            {
                return null;
            }

            return memberExpression.Member.Name;
        }

        /// <summary>
        /// Builds a one-property object. A JToken value is inserted as is, which lets operator
        /// objects nest. Null becomes JSON null, and anything else is serialised with
        /// JToken.FromObject.
        /// </summary>
        private static JObject Make(string property, object value)
        {
            JObject result = new JObject();
            result[property] = (value is JToken) ? (JToken) value : ((value == null) ? JValue.CreateNull() : JToken.FromObject(value));
            return result;
        }

        /// <summary>
        /// An Array is converted element by element. Any other value, including a collection that
        /// is not an array, becomes the single element of a new array.
        /// </summary>
        private static JArray MakeArray(object value)
        {
            return JArray.FromObject(value is Array ? value : new [] { value });
        }

        /// <summary>
        /// Returns the exception rather than throwing it, so callers write "throw
        /// NotSupported(...)" and the compiler sees that no path falls through.
        /// </summary>
        private static Exception NotSupported(Expression expression)
        {
            return new ArgumentException(string.Format("Unsupported where clause: {0}.", ExpressionFormatter.ToString(expression)));
        }
    }
}
