/*
 * Turns a MongoDB-style JSON selector into a LINQ expression over a JToken and compiles it into a
 * predicate. The top-level properties are joined with AND, and $and, $or, $nor and $not recurse
 * into sub-selectors. Each field name goes through the current Scope to a Property (name plus CLR
 * type) found by reflection on the document type. Field reads and operators become calls to the
 * QueryMethods helpers. $in can take its value list from a scan of another collection through the
 * session. An unknown field or operator compiles to constant false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Newtonsoft.Json.Linq;
using CaltaBex.Common;
using CaltaBex.Linq;

namespace CaltaBex.Impl
{
	public static class QueryImpl
	{
		/// <summary>
		/// Accepts data selection condition by MongoDB syntax
		/// </summary>
		/// <param name="selector">MongoDB query</param>
		/// <returns>
		/// A compiled filter predicate
		/// </returns>
		public static Func<JToken, bool> BuildFilter(IDocumentSession store, string tableName, JObject selector)
		{
			// A null selector throws here, while the internal overload without a session treats it
			// as match-everything.
			if (selector == null) throw new ArgumentNullException("selector");

			var scope = new Scope(store, store.GetDocumentType(tableName));
			return BuildFilter(scope, selector);
		}

		public static Func<JToken, bool> BuildFilter(IDocumentSession store, Type docType, JObject selector)
		{
			if (selector == null) throw new ArgumentNullException("selector");

			var scope = new Scope(store, docType);
			return BuildFilter(scope, selector);
		}

		internal static Func<JToken, bool> BuildFilter(JObject selector)
		{
			// With no session and a JObject document type, every field resolves to an object-typed
			// Property, and $select and $selectMany find no documents.
			if (selector == null)
				return t => true;

			var param = Expression.Parameter(typeof(JToken));
			var expr = CreateCondition(new Scope(null, typeof(JObject)), param, selector);

			return Expression.Lambda<Func<JToken, bool>>(expr, param).Compile();
		}

		static Func<JToken, bool> BuildFilter(Scope scope, JObject selector)
		{
			if (selector == null)
				return null;

			var param = Expression.Parameter(typeof(JToken));
			var expr = CreateCondition(scope, param, selector);

			return Expression.Lambda<Func<JToken, bool>>(expr, param).Compile();
		}

		static Expression CreateCondition(Scope scope, Expression parameter, JObject selector)
		{
			if (selector == null)
				return ExpressionConst.False;

			// Each top-level property becomes its own condition, so {"a":1,"b":2} means a equals 1
			// AND b equals 2.
			return selector.Properties().ToArray().And(p => CreateCondition(scope, parameter, p));
		}

		static Expression CreateCondition(Scope scope, Expression parameter, JProperty property)
		{
			switch (property.Name)
			{
				case "$not":
					var not = property.Value as JObject;
					return CreateCondition(scope, parameter, not).Not();
				case "$and":
					return property.GetObjects().And(f => CreateCondition(scope, parameter, f));
				case "$or":
					return property.GetObjects().Or(f => CreateCondition(scope, parameter, f));
				case "$nor":
					return property.GetObjects().Or(f => CreateCondition(scope, parameter, f)).Not();

				// A bare operator applies to the parameter itself through the pseudo-property "$",
				// so it matches inside $elemMatch, for example {"$elemMatch":{"$gt":5}} tests each
				// array element.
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
					return Operator(scope, property, parameter, new Property("$", typeof(object)));
			}

			// An unknown field gives false, which makes the whole AND fail.
			var field = scope.FindProperty(property.Name);
			if (field == null)
				return ExpressionConst.False;

			var left = Property(parameter, field);

			var o = property.Value as JObject;
			if (o != null)
			{
				// Only the first operator in the object is used, so {"age":{"$gt":1,"$lt":9}}
				// applies only $gt.
				var op = o.Properties().FirstOrDefault();
				if (op != null)
					return Operator(scope, op, left, field);
				return ExpressionConst.False;
			}

			// A plain value is an equality test against a constant converted to the field's type.
			return Eq(left, property.Value.Const(field));
		}

		static Expression Eq(Expression left, Expression right)
		{
			return QueryMethods.Call("Equal", left, right);
		}

		static Expression EqIgnoreCase(Expression left, Expression right)
		{
			return QueryMethods.Call("EqualIgnoreCase", left, right);
		}

		static Expression Operator(Scope scope, JProperty op, Expression left, Property prop)
		{
			if (op.Value == null)
				return ExpressionConst.False;

			// Operator names are lowercased here, so "$elemMatch" and "$GT" are both accepted,
			// unlike the case-sensitive logical names above.
			switch (op.Name.ToLowerInvariant())
			{
				case "$not":
					var nop = op.Value.FirstProperty();
					if (nop == null)
						return ExpressionConst.False;

					var p = Operator(scope, nop, left, prop);
					// Compared by reference with the shared False constant, so an inner operator
					// that is unknown stays false instead of being negated to true.
					if (p != ExpressionConst.False)
						return Expression.Not(p);

					return ExpressionConst.False;

				case "$in":
					return In(scope, left, op.Value, prop);
				case "$nin":
					return In(scope, left, op.Value, prop).Not();
				case "$all":
					return All(left, op.Value as JArray, prop);
				case "$size":
					var jl = op.Value.FirstProperty();
					if (jl == null)
					{
						var size = (op.Value as JValue).IfNotNull(x => x.Value<int>());
						return Expression.Equal(left.Length(), Expression.Constant(size));
					}
					return Operator(scope, jl, left.Length(), new Property("Length", typeof(int)));

				case "$elemmatch":
					var nested = op.Value.FirstProperty();
					if (nested == null)
						return ExpressionConst.False;

					// Each element is tested by a separately compiled predicate. The pushed scope
					// resolves every name to "$this", so field reads inside it return the element
					// itself.
					var pThis = Expression.Parameter(typeof(object), "$this");
					var scopeThis = scope.Push(name => new Property("$this", pThis.Type));

					var elemCond = CreateCondition(scopeThis, pThis, nested);
					var elemFunc = Expression.Lambda<Func<object, bool>>(elemCond, pThis).Compile();

					return QueryMethods.Call("Any", left, Expression.Constant(elemFunc));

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

				// Negated equality, so a missing field, read as its default, matches {"$ne":"x"}.
				case "$ne":
					return Eq(left, op.Value.Const(prop)).Not();
				case "$eq":
					return Eq(left, op.Value.Const(prop));

				case "$eqi":
					return EqIgnoreCase(left, op.Value.Const(prop));
				case "$nei":
					return EqIgnoreCase(left, op.Value.Const(prop)).Not();

				default:
					return ExpressionConst.False;
			}
		}

		static Expression All(Expression field, JArray array, Property property)
		{
			// $all needs an array-typed field; the listed values are converted to its element type
			// before the containment test.
			if (array == null || !property.Type.IsArray)
				return ExpressionConst.False;

			var values = (from t in array.Values() select t.ToObject(property.Type.GetElementType())).ToArray();
			return field.ContainsAll(values);
		}

		static Expression In(Scope scope, Expression field, JToken values, Property property)
		{
			var vs = GetValues(scope, values, property);
			if (vs == null)
				return ExpressionConst.False;

			// An array field matches when any element appears in the list. A scalar field is
			// tested for membership, with the flag set only for "_id".
			if (property.Type.IsArray)
				return field.ContainsAny(vs);

			return vs.Contains(field, property.Name == "_id");
		}

		static object[] GetValues(Scope scope, JToken values, Property property)
		{
			if (values is JArray)
			{
				// Literal values are converted to the field's element type for array fields, or to
				// the field's type otherwise.
				var elemType = property.Type.IsArray ? property.Type.GetElementType() : property.Type;
				return (from t in values.Values() select t.ToObject(elemType)).ToArray();
			}

			var obj = values as JObject;
			if (obj != null)
			{
				var op = obj.FirstProperty();
				if (op == null)
					return null;

				switch (op.Name)
				{
					case "$distinct":
						// The list is built first, then duplicates are removed;
						// {"$distinct":[1,1,2]} gives [1,2].
						return GetValues(scope, op.Value, property).Distinct().ToArray();
					case "$selectMany":
						// The value is either a "collection.property" string or
						// {"$distinct":"collection.property"}; any other wrapper gives null, and
						// so false.
						var p = op.Value.FirstProperty();
						if (p == null)
							return SelectMany(scope, op.Value);
						if (p.Name == "$distinct")
							return SelectMany(scope, p.Value).Distinct().ToArray();
						return null;
					case "$select":
						var s = op.Value.FirstProperty();
						if (s == null)
							return Select(scope, op.Value);
						if (s.Name == "$distinct")
							return Select(scope, s.Value).Distinct().ToArray();
						return null;
				}
			}

			return null;
		}

		static string[] CollectionAndPropertyChain(string s)
		{
			// Splits at the first dot only: "orders.items" gives ["orders","items"], and a string
			// without a dot gives an empty array, which makes callers return null.
			var n = s.IndexOf('.');

			if (n < 0)
			{
				return new string[0];
			}

			return new[] { s.Substring(0, n), s.Substring(n + 1) };
		}

		static object[] SelectMany(Scope scope, JToken value)
		{
			var chain = CollectionAndPropertyChain(value.ToObject<string>() ?? string.Empty);

			if (chain.Length != 2)
				return null;

			var collection = chain[0];
			var property = chain[1];
			var empty = new object[0];

			// Scans every document in the collection and flattens each one's array property;
			// documents without it add nothing.
			return SelectDocs(scope, collection).SelectMany(d => (object[])d.GetProperty(new Property(property, typeof(object[]))) ?? empty).ToArray();
		}

		static object[] Select(Scope scope, JToken value)
		{
			var chain = CollectionAndPropertyChain(value.ToObject<string>() ?? string.Empty);

			if (chain.Length != 2)
				return null;

			var collection = chain[0];
			var property = chain[1];
			// Gives one value per document, which is null when the property is missing.
			return SelectDocs(scope, collection).Select(d => d.GetProperty(new Property(property, typeof(object)))).ToArray();
		}

		static IEnumerable<JObject> SelectDocs(this Scope scope, string collection)
		{
			if (scope.Store == null)
				return Enumerable.Empty<JObject>();

			return scope.Store.GetCollection(collection).Scan().Select(envelope => envelope.Value);
		}

		/// <summary>
		/// Inside $elemMatch the parameter is already the element, so it is returned without a
		/// field read.
		/// </summary>
		static Expression Property(Expression param, Property property)
		{
			if (property.Name == "$this")
				return param;

			var call = QueryMethods.Call("GetProperty", param, Expression.Constant(property));
			// The Property is embedded as a constant for GetProperty, and the result is cast to
			// the declared type so typed operators can use it.
			return call.Convert(property.Type);
		}

		static Property FindProperty(Type type, string name)
		{
			// special cases
			if (string.Equals(name, "_id", StringComparison.Ordinal)
				|| string.Equals(name, "_createdBy", StringComparison.Ordinal)
				|| string.Equals(name, "_modifiedBy", StringComparison.Ordinal))
			{
				return new Property(name, typeof(string));
			}

			if (type == typeof(JObject))
				return new Property(name, typeof(object));

			// The lookup ignores case, but the Property keeps the selector's spelling, which
			// GetProperty then uses as the JSON key.
			var pi = type.GetProperty(name,
			                          BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
			if (pi != null)
				return new Property(name, pi.PropertyType);

			var fi = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
			if (fi != null)
				return new Property(name, fi.FieldType);

			return null;
		}

		/// <summary>
		/// Holds the session, the document type and the name-to-Property lookup for one level of a
		/// selector. Push keeps the session and type but replaces the lookup for nested element
		/// conditions.
		/// </summary>
		class Scope
		{
			public IDocumentSession Store { get; private set; }

			public Type DocType { get; private set; }

			public Func<string, Property> FindProperty { get; private set; }

			public Scope(IDocumentSession store, Type docType)
			{
				Store = store;
				DocType = docType;
				FindProperty = name => QueryImpl.FindProperty(docType, name);
			}

			public Scope Push(Func<string, Property> propertyLookup)
			{
				return new Scope(Store, DocType) { FindProperty = propertyLookup };
			}
		}
	}
}
