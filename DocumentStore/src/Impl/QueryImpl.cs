/*
 * Compiles selector objects written in a Mongo-like JSON syntax into Func<JToken, bool> predicates
 * by building and compiling expression trees. BuildFilter wraps the session and document type in a
 * Scope. CreateCondition ANDs the top-level keys and handles $and, $or, $nor and $not, or resolves
 * a key to a field. Operator then turns each comparison into a call to a QueryMethods helper. The
 * values for $in and $nin can be a literal array or can be read by scanning another collection
 * through $select or $selectMany. Scope decides how field names resolve, and $elemMatch swaps in a
 * scope that maps every name to the array element.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using CaltaBex.Common;
using CaltaBex.Linq;
using Newtonsoft.Json.Linq;

namespace CaltaBex.Impl
{
	public static class QueryImpl
	{
		public static Func<JToken, bool> BuildFilter(IDocumentSession store, string tableName, JObject selector)
		{
			if (selector == null) {
				throw new ArgumentNullException("selector");
			}
			return BuildFilter(new Scope(store, store.GetDocumentType(tableName)), selector);
		}

		public static Func<JToken, bool> BuildFilter(IDocumentSession store, Type docType, JObject selector)
		{
			if (selector == null) {
				throw new ArgumentNullException("selector");
			}
			return BuildFilter(new Scope(store, docType), selector);
		}

		/// <summary>
		/// Has no session and uses JObject as the type, so every field resolves as object and
		/// $select or $selectMany lookups find no documents. A null selector gives a predicate that
		/// accepts everything.
		/// </summary>
		internal static Func<JToken, bool> BuildFilter(JObject selector)
		{
			if (selector == null) {
				return _ => true;
			}
			var p = Expression.Parameter(typeof(JToken));
			var exp = CreateCondition(new Scope(null, typeof(JObject)), p, selector);
			var f = Expression.Lambda<Func<JToken, bool>>(exp, p);
			return f.Compile();
		}

		/// <summary>
		/// The public overloads reject a null selector before this point, so the null branch only
		/// matters to internal callers.
		/// </summary>
		private static Func<JToken, bool> BuildFilter(Scope scope, JObject selector)
		{
			if (selector == null) {
				return null;
			}

			var p = Expression.Parameter(typeof(JToken));
			var exp = CreateCondition(scope, p, selector);
			var f = Expression.Lambda<Func<JToken, bool>>(exp, p);
			return f.Compile();
		}

		/// <summary>
		/// Carries the session used for cross-collection lookups, the document type and the rule
		/// that maps a field name to a Property.
		/// </summary>
		class Scope
		{
			public IDocumentSession Store { get; private set; }
			public Type DocType { get; private set; }
			public  Func<string, Property> FindProperty { get; private set; }

			public Scope(IDocumentSession store, Type docType)
			{
				Store = store;
				DocType = docType;
				FindProperty = name => QueryImpl.FindProperty(docType, name);
			}

			/// <summary>
			/// Keeps the session and document type but replaces only the name lookup.
			/// </summary>
			public Scope Push(Func<string, Property> propertyLookup)
			{
				return new Scope(Store, DocType) { FindProperty = propertyLookup };
			}
		}

		private static Expression CreateCondition(Scope scope
			, Expression parameter, JObject selector)
		{
			if (selector == null) {
				return ExpressionConst.False;
			}
			// Each key of the selector becomes one condition, and the conditions are ANDed:
			// {"a":1,"b":2} matches only when both fields match.
			return selector.Properties().ToArray().And(p => CreateCondition(scope, parameter, p));
		}

		private static Expression CreateCondition(Scope scope
			, Expression parameter, JProperty property)
		{
			var key = property.Name;
			// The keys here are matched case-sensitively, whereas Operator lowercases its keys.
			switch (key) {
				case "$not":
					var objProp = property.Value as JObject;
					return CreateCondition(scope, parameter, objProp).Not();
				case "$and":
					return property.GetObjects().And(f => CreateCondition(scope, parameter, f));
				case "$or":
					return property.GetObjects().Or(f => CreateCondition(scope, parameter, f));
				case "$nor":
					return property.GetObjects().Or(f => CreateCondition(scope, parameter, f)).Not();
				case "$regex":
				case "$like":
				case "$lt":
				case "$lte":
				case "$gt":
				case "$gte":
				case "$ne":
				case "$eq":
				case "$eqi":
				case "$nei":
					// A comparison operator used directly as a key compares the parameter itself.
					// Inside $elemMatch that is the array element, so {"$gt":5} tests the element.
					return Operator(scope, property, parameter, new Property("$", typeof(object)));
				default:
					var prop = scope.FindProperty(property.Name);
					if (prop == null) {
						// A field the document type does not declare never matches.
						return ExpressionConst.False;
					}
					var path = Property(parameter, prop);
					var val = property.Value as JObject;
					if (val != null) {
						// Only the first property of the operator object is used. For
						// {"age":{"$gt":1,"$lt":5}}, only $gt is applied.
						var jp = val.Properties().FirstOrDefault();
						if (jp == null) {
							return ExpressionConst.False;
						}
						return Operator(scope, jp, path, prop);
					}

					// A plain value means equality. For example, {"name":"x"} becomes
					// Equal(GetProperty(doc, name), "x").
					return Eq(path, property.Value.Const(prop));
			}
		}
		
		private static Expression Eq(Expression left, Expression right)
		{
			return QueryMethods.Call("Equal", left, right);
		}

		private static Expression EqIgnoreCase(Expression left, Expression right)
		{
			return QueryMethods.Call("EqualIgnoreCase", left, right);
		}

		private static Expression Operator(Scope scope, JProperty op, Expression left, Property prop)
		{
			if (op.Value == null) {
				return ExpressionConst.False;
			}
			// Lowercasing the key lets $elemMatch match the "$elemmatch" case.
			var key = op.Name.ToLowerInvariant();
			switch (key) {
				case "$not":
					var negated = op.Value.FirstProperty();
					if (negated == null) {
						return ExpressionConst.False;
					}
					var inner = Operator(scope, negated, left, prop);
					// If the inner operator is unknown, the result stays False instead of being
					// negated, so {"$not":{"$foo":1}} matches nothing.
					if (inner != ExpressionConst.False) {
						return Expression.Not(inner);
					}
					return ExpressionConst.False;

				case "$in":
					return In(scope, left, op.Value, prop);

				case "$nin":
					return In(scope, left, op.Value, prop).Not();

				case "$all":
					return All(left, op.Value as JArray, prop);

				case "$size":
					var sum = op.Value.FirstProperty();
					if (sum != null) {
						// The object form applies a comparison to the length, for example
						// {"$size":{"$gt":2}}. The plain form compares it with a number, for
						// example {"$size":3}.
						return Operator(scope, sum, left.Length(), new Property("Length", typeof(int)));
					}
					var d = (op.Value as JValue).IfNotNull(x => x.Value<int>());
					return Expression.Equal(left.Length(), Expression.Constant(d));

				case "$elemmatch":
					{
						var any = op.Value.FirstProperty();
						if (any == null) {
							return ExpressionConst.False;
						}
						var p = Expression.Parameter(typeof(object), "$this");
						// The inner condition is compiled once into a delegate and stored as a
						// constant. Because the pushed scope maps every field name to $this, field
						// names inside $elemMatch refer to the element itself.
						var func = Expression.Lambda<Func<object, bool>>(CreateCondition(scope.Push(name => new Property("$this", p.Type)), p, any), p).Compile();
						return QueryMethods.Call("Any", left, Expression.Constant(func));
					}


				case "$regex":
					return QueryMethods.Call("RegexMatch", left, op.Value.Const<string>());

				case "$like":
					return QueryMethods.Call("Like", left, op.Value.Const<string>());

				case "$lt":
					return QueryMethods.Call("LessThan", left, op.Value.Const(prop));

				case "$lte":
					return QueryMethods.Call("LessThanOrEqual", left, op.Value.Const(prop));

				case "$gt":
					return QueryMethods.Call("GreaterThan", left, op.Value.Const(prop));

				case "$gte":
					return QueryMethods.Call("GreaterThanOrEqual", left, op.Value.Const(prop));

				case "$ne":
					return Eq(left, op.Value.Const(prop)).Not();

				case "$eq":
					return Eq(left, op.Value.Const(prop));
					
				case "$eqi":
					return EqIgnoreCase(left, op.Value.Const(prop));
					
				case "$nei":
					return EqIgnoreCase(left, op.Value.Const(prop)).Not();
			}
			return ExpressionConst.False;
		}

		private static Expression All(Expression field, JArray array, Property property)
		{
			// $all applies only to fields whose declared type is an array. The listed values are
			// converted to that array's element type before the containment test.
			if (array == null || !property.Type.IsArray) {
				return ExpressionConst.False;
			}

			var all = array.Values().Select(t => t.ToObject(property.Type.GetElementType())).ToArray();
			return field.ContainsAll(all);
		}

		private static Expression In(Scope scope, Expression field, JToken values, Property property)
		{
			var all = GetValues(scope, values, property);
			if (all == null) {
				return ExpressionConst.False;
			}

			// An array field matches if any of its elements is in the list. A scalar field is
			// checked for membership, with a flag set when the field is _id.
			if (property.Type.IsArray) {
				return field.ContainsAny(all);
			}

			return all.Contains(field, property.Name == "_id");
		}

		private static object[] GetValues(Scope scope, JToken values, Property property)
		{
			if (values is JArray) {
				// Literal values are converted to the field's element type, or to the field type
				// when it is scalar, so they compare with the stored values.
				var elemType = property.Type.IsArray ? property.Type.GetElementType() : property.Type;
				return values.Values().Select(t => t.ToObject(elemType)).ToArray();
			}

			var obj = values as JObject;
			if (obj != null) {
				var jp = obj.FirstProperty();
				if (jp == null) {
					return null;
				}

				switch (jp.Name) {
					case "$distinct":
						// For example, {"$distinct":[1,1,2]} gives [1,2].
						return GetValues(scope, jp.Value, property).Distinct().ToArray();

					case "$selectMany":
						var selectMany = jp.Value.FirstProperty();
						if (selectMany == null) {
							return SelectMany(scope, jp.Value);
						}
						if (selectMany.Name != "$distinct") {
							return null;
						}
						// The only nested form accepted is $distinct. Any other nested key returns
						// null, and the $in condition then becomes False.
						return SelectMany(scope, selectMany.Value).Distinct().ToArray();

					case "$select":
						var select = jp.Value.FirstProperty();
						if (select == null) {
							return Select(scope, jp.Value);
						}
						if (select.Name != "$distinct") {
							return null;
						}
						return Select(scope, select.Value).Distinct().ToArray();
				}
			}
			return null;
		}

		

		/// <summary>
		/// Splits at the first dot only: "users.address.city" gives ["users", "address.city"]. A
		/// string with no dot gives an empty array, which its callers treat as no values.
		/// </summary>
		private static string[] CollectionAndPropertyChain(string s)
		{
			int index = s.IndexOf('.');
			if (index < 0) {
				return new string[0];
			}
			return new string[] { s.Substring(0, index), s.Substring(index + 1) };
		}

		static object[] SelectMany(Scope scope, JToken value)
		{
			// Reads the named property from each document of the collection as an array and joins
			// the arrays into one list.
			var chain = CollectionAndPropertyChain(value.ToObject<string>() ?? String.Empty);
			if (chain.Length != 2) {
				return null;
			}

			var empty = new object[0];
			var select = from doc in SelectDocs(scope, chain[0])
						 from obj in (object[])doc.GetProperty(new Property(chain[1], typeof(object[]))) ?? empty
						 select obj;
			return select.ToArray();
		}

		/// <summary>
		/// Reads one value of the named property from each document of the collection. Documents
		/// without the property add the default of object, which is null.
		/// </summary>
		static object[] Select(Scope scope, JToken value)
		{
			var chain = CollectionAndPropertyChain(value.ToObject<string>() ?? String.Empty);
			if (chain.Length != 2) {
				return null;
			}

			return
				(from doc in SelectDocs(scope, chain[0])
				 select doc.GetProperty(new Property(chain[1], typeof(object)))).ToArray();
		}

		private static IEnumerable<JObject> SelectDocs(this Scope scope, string collection)
		{
			// Filters built without a session cannot scan collections.
			if (scope.Store == null) {
				return Enumerable.Empty<JObject>();
			}
			return scope.Store.GetCollection(collection).Scan().Select(envelope => envelope.Value);
		}

		private static Expression Property(Expression param, Property property)
		{
			// Inside $elemMatch the element is the parameter itself, so no property read is
			// needed.
			if (property.Name == "$this") {
				return param;
			}
			// The value read is converted to the declared type, so later calls see values typed
			// like the document's member.
			return QueryMethods.Call("GetProperty", param, Expression.Constant(property))
				.Convert(property.Type);
		}

		/// <summary>
		/// The names _id, _createdBy and _modifiedBy always resolve as strings. For JObject
		/// documents any other name resolves as object. Otherwise a public instance property, then
		/// a public field, is matched case-insensitively, and null means no match.
		/// </summary>
		private static Property FindProperty(Type type, string name)
		{
			if (string.Equals(name, "_id", StringComparison.Ordinal)
				|| string.Equals(name, "_createdBy", StringComparison.Ordinal)
				|| string.Equals(name, "_modifiedBy", StringComparison.Ordinal))
			{
				return new Property(name, typeof(string));
			}

			if (type == typeof(JObject)) {
				return new Property(name, typeof (object));
			}

			var p = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
			if (p != null) {
				return new Property(name, p.PropertyType);
			}

			var f = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
			if (f != null) {
				return new Property(name, f.FieldType);
			}
			return null;
		}
	}
}
