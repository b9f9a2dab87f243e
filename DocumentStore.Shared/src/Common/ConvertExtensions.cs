/*
 * Converts loosely typed values, such as those read from JSON, to a target type, first unwrapping
 * a JValue to its raw value. ToType tries Guid, enum, and DocumentId from a string in that order,
 * then IConvertible, and finally the type's TypeDescriptor converter. ToEnum maps null to the
 * enum's default value, parses strings through the enum converter, and turns numbers into the enum
 * member with that number.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace CaltaBex.Common {

    public static class ConvertExtensions {

        public static object ToType(this object value, Type type) {
            var jvalue = value as JValue;
            if (jvalue != null)
                value = jvalue.Value;
            if (type == typeof(Guid))
                return new Guid(Convert.ToString(value, CultureInfo.InvariantCulture));
            if (type.IsEnum)
                return value.ToEnum(type);
            if (type == typeof(DocumentId) && value is string)
                return new DocumentId((string)value);
            // Json.NET keeps JSON integers as long, so the value is narrowed here; for example, 5L
            // becomes int 5 when the target is int.
            if (value is IConvertible)
                return Convert.ChangeType(value, type);
            var converter = TypeDescriptor.GetConverter(type);
            return converter.ConvertFrom(value);
        }

        public static T ToType<T>(this object value) {
            return (T)value.ToType(typeof(T));
        }

        public static object ToEnum(this object value, Type type) {
            if (value == null) 
                return Activator.CreateInstance(type);

            var jvalue = value as JValue;
            if (jvalue != null)
                value = jvalue.Value;
            var str = value as string;
            if (str != null) {
                var converter = TypeDescriptor.GetConverter(type);
                return converter.ConvertFrom(value);
            }

            return Enum.ToObject(type, value);
        }

        public static T ToEnum<T>(this object value) {
            return (T)value.ToEnum(typeof(T));
        }
    }

}
