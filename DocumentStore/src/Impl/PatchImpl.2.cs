/*
 * Holds the array and assignment operators of the JSON patch: pushing one or many values, pulling
 * elements that match a query filter, popping from either end, and setting fields that already
 * exist. Each operator takes the target document and one property of the patch, whose name is the
 * field to change. Each one edits the target in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using CaltaBex.Common;

namespace CaltaBex.Impl
{
    public static partial class PatchImpl
    {
        private static readonly JArray EmptyArray = new JArray();

        /// <summary>
        /// If the pull value isn't an object, or the target field is missing or isn't an array, the
        /// target is left unchanged.
        /// </summary>
        private static void Pull(JObject target, JProperty field)
        {
            var bag = field.Value as JObject;
            if (bag == null)
            {
                return;
            }

            var currentArray = target[field.Name] as JArray;
            if (currentArray == null)
            {
                return;
            }

            var filter = QueryImpl.BuildFilter(field.Value as JObject);
            // Walks from the end so that removing an element doesn't shift the elements not yet
            // checked.
            for (var index = currentArray.Count - 1; index >= 0; index--)
            {
                var currentValue = currentArray[index];
                if (!filter(currentValue))
                {
                    continue;
                }

                currentArray.RemoveAt(index);
            }

        }

        private static void Push(JObject target, JProperty field)
        {
            var command = field.Value.FirstProperty();
            // A plain value, or an object whose first property isn't a $ command, is pushed as one
            // element.
            if (command == null || !command.Name.StartsWith("$"))
            {
                PushSingle(target, field);
                return;
            }

            switch (command.Name)
            {
                case "$each":
                    // With $each, every array element is pushed separately, and a $each value that
                    // isn't an array pushes nothing. Any other $ command pushes the whole object
                    // as one element.
                    foreach (var x in (command.Value as JArray ?? EmptyArray).Values())
                    {
                        PushSingle(target, new JProperty(field.Name, x));
                    }

                    return;
                default:
                    PushSingle(target, field);
                    return;
            }
        }

        private static void PushSingle(JObject target, JProperty field)
        {
            var currentValue = target[field.Name];
            // A missing field becomes a new one-element array.
            if (currentValue == null)
            {
                target[field.Name] = new JArray(field.Value);
                return;
            }

            var currentArray = currentValue as JArray;
            if (currentArray == null)
            {
                throw new InvalidOperationException(
                    string.Format("Field {0} is not an array.", field.Name));
            }

            currentArray.Add(field.Value);
        }

        private static void Pop(JObject target, JProperty field)
        {
            var currentValue = target[field.Name];
            if (currentValue == null)
            {
                return;
            }

            var currentArray = currentValue as JArray;
            if (currentArray == null)
            {
                throw new InvalidOperationException(
                    string.Format("Field {0} is not an array.", field.Name));
            }

            var index = (int)field.Value.ToType(typeof(int));
            // A value of -1 removes the first element, 1 or any other positive value removes the
            // last, and 0 removes nothing.
            if (index < 0)
            {
                currentArray.RemoveAt(0);
            }
            else if (index > 0)
            {
                currentArray.RemoveAt(currentArray.Count - 1);
            }
        }
        
        private static IEnumerable<JProperty> Properties(this JToken value)
        {
            return (value as JObject).IfNotNull(x => x.Properties()) ?? Enumerable.Empty<JProperty>();
        }

        private static void SetValue(JObject target, JProperty property)
        {
            JToken value;
            // Only fields already on the target are set, and unknown names are ignored.
            if (!target.TryGetValue(property.Name, StringComparison.InvariantCulture, out value))
            {
                return;
            }

            if (value is JValue && property.Value is JValue)
            {
                target[property.Name] = property.Value;
            }

            if (value is JArray && property.Value is JArray)
            {
                target[property.Name] = property.Value;
            }

            if (value is JValue && property.Value is JArray)
            {
                target[property.Name] = property.Value;
                return;
            }

            // Objects are merged by applying the patch recursively. Other pairs of types, such as
            // an object over a scalar or a scalar over an array, leave the field as it was.
            if (value is JObject && property.Value is JObject)
            {
                target[property.Name] = ApplyPatch((JObject)value, (JObject)property.Value);
            }
        }
    }
}
