using CaltaBex.Common;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CaltaBex.Impl
{
	public static class PatchImpl
	{
		/// <summary>
		///  | Name     | Description
		///  | $set     | Sets a field to a value
		///  | $unset   | Removes the field from the document
		///  | $rename  | Renames a field
		///  | $push    | Appends a value to an array
		///  | $pop     | Removes the first or last item of an array
		///  | $pull    | Removes all array items that match a specified condition
		/// </summary>
		public static JObject ApplyPatch(this JObject doc, JObject patch)
		{
			// A null or empty patch returns the same instance. Otherwise the work is done on a
			// deep clone, so the input is never modified.
			if (patch == null || !patch.Properties().Any()) return doc;

			// ReSharper disable once RedundantCast
			var target = (JObject)doc.DeepClone();
			foreach (var statement in patch.Properties())
			{
				// Unrecognised names, including unknown $ operators, fall through to a plain field
				// assignment.
				switch (statement.Name)
				{
					case "$set":
						// A non-object operator value has no properties here, so "$set": 5 changes
						// nothing.
						foreach (var field in statement.Value.Properties())
						{
							SetValue(target, field);
						}
						continue;

					case "$unset":
						foreach (var field in statement.Value.Properties())
						{
							target.Remove(field.Name);
						}
						continue;

					case "$rename":
						// Only scalar new names are used. A missing source is skipped, and an
						// existing field with the new name is overwritten.
						foreach (var field in statement.Value.Properties().Where(x => x.Value is JValue))
						{
							JToken value;
							if (!target.TryGetValue(field.Name, StringComparison.InvariantCulture, out value)) continue;

							var name = field.Value.ToObject<string>();
							target.Remove(field.Name);
							target[name] = value;
						}
						continue;

					case "$push":
						foreach (var field in statement.Value.Properties())
						{
							Push(target, field);
						}
						continue;

					case "$pop":
						foreach (var field in statement.Value.Properties())
						{
							Pop(target, field);
						}
						continue;

					case "$pull":
						foreach (var field in statement.Value.Properties())
						{
							Pull(target, field);
						}
						continue;
				}
				SetValue(target, statement);
			}
			return target;
		}

		/// <summary>
		///  $pull
		///   
		///   The $pull operator removes from an existing array field all elements 
		///   that match the specified query.
		/// </summary>
		private static void Pull(JObject target, JProperty field)
		{
			// The condition must be an object; it is compiled into a query filter and tested on
			// each item.
			if (!(field.Value is JObject)) return;

			var array = target[field.Name] as JArray;
			if (array == null) return;

			var filter = QueryImpl.BuildFilter(field.Value as JObject);
			// Iterates backwards so RemoveAt does not shift items not yet visited.
			for (var i = array.Count - 1; i >= 0; i--)
			{
				var item = array[i];
				if (filter(item))
				{
					array.RemoveAt(i);
				}
			}
		}

		/// <summary>
		///  $push
		///  
		///  The $push appends a specified value to an array
		/// </summary>
		private static void Push(JObject target, JProperty field)
		{
			var obj = field.Value.FirstProperty();
			// $each pushes each element separately, and a non-array $each pushes nothing. Any
			// other $ object is pushed whole.
			if (obj != null && obj.Name.StartsWith("$"))
			{
				switch (obj.Name)
				{
					case "$each":
						foreach (var v in (obj.Value as JArray ?? EmptyArray).Values())
						{
							PushSingle(target, new JProperty(field.Name, v));
						}
						break;
					default:
						PushSingle(target, field);
						break;
				}
			}
			else
			{
				PushSingle(target, field);
			}
		}

		private static void PushSingle(JObject target, JProperty field)
		{
			var arr = target[field.Name];
			if (arr == null)
			{
				// A missing field becomes a one-element array.
				target[field.Name] = new JArray(field.Value);
				return;
			}

			var jarray = arr as JArray;
			if (!(arr is JArray))
			{
				throw new InvalidOperationException("Field " + field.Name + " is not an array.");
			}

			jarray.Add(field.Value);
		}

		/// <summary>
		///  $pop
		///  
		///  The $pop operator removes the first or last element of an array. 
		///  Pass $pop a value of -1 to remove the first element of an array and 
		///  1 to remove the last element in an array.
		/// </summary>
		private static void Pop(JObject target, JProperty field)
		{
			var arr = target[field.Name];
			if (arr == null) return;

			var jarray = arr as JArray;
			if (jarray == null)
			{
				throw new InvalidOperationException("Field " + field.Name + " is not an array.");
			}

			// Negative removes the first item, positive the last, and zero does nothing. An empty
			// array throws.
			var index = (int)((object)field.Value).ToType(typeof(int));
			if (index < 0)
			{
				jarray.RemoveAt(0);
			}
			else if (index > 0)
			{
				jarray.RemoveAt(jarray.Count - 1);
			}
		}

		private static IEnumerable<JProperty> Properties(this JToken value)
		{
			return (value as JObject).IfNotNull(x => x.Properties()) ?? Enumerable.Empty<JProperty>();
		}

		/// <summary>
		/// Sets the value without reinstansiate fields
		/// </summary>
		private static void SetValue(JObject target, JProperty property)
		{
			JToken token;
			if (!target.TryGetValue(property.Name, StringComparison.InvariantCulture, out token)) return;

			if (token is JValue && property.Value is JValue)
			{
				target[property.Name] = property.Value;
			}

			if (token is JArray && property.Value is JArray)
			{
				target[property.Name] = property.Value;
			}

			if (token is JValue && property.Value is JArray)
			{
				target[property.Name] = property.Value;
				return;
			}

			if (token is JObject && property.Value is JObject)
			{
				// Objects merge recursively, so nested operators apply and untouched sub-fields
				// are kept.
				target[property.Name] = ((JObject) token).ApplyPatch((JObject) property.Value);
			}
		}

		private static readonly JArray EmptyArray = new JArray();
	}
}
