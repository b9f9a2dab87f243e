/*
 * Holds the reflection helpers that the mapper parts share: TMap's table name, its single mapping
 * constructor, its list of column-mapped members, and the expression that builds a TMap from an
 * array of retrieved ColumnValue objects. The member order from GetColumnsInfo matters because
 * CreateConstructExpression pairs the i-th member with the i-th constructor parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.Isam.Esent.Interop;

namespace CaltaBex.Esent
{
	internal partial class TableMapper<TMap>
	{
		public static string TableName
		{
			get 
			{
				// The attribute is searched with inherit set to true, so a base class's table name
				// applies; without the attribute, the plain type name is used.
				var tableNameAttr = typeof(TMap).GetCustomAttributes(typeof(MapTableAttribute), true)
					.Cast<MapTableAttribute>()
					.FirstOrDefault();
				return tableNameAttr != null 
					? tableNameAttr.Name
					: typeof(TMap).Name;
			}
		}

		private static IEnumerable<KeyValuePair<int, T>> Indexed<T>(IEnumerable<T> src)
		{
			return src.Select((t, i) => new KeyValuePair<int, T>(i, t));
		}

		private static ConstructorInfo GetCtor(Type type)
		{
			// Parameterless constructors are ignored, so a default constructor may also exist;
			// having zero or several constructors with parameters throws.
			var ctors = type.GetConstructors()
				.Where(c => c.GetParameters().Length > 0).ToArray();
			if (ctors.Length != 1)
			{
				throw new Exception("One and only one ctor is supported for mapping table");
			}
			var ctor = ctors[0];
			return ctor;
		}

		private static IList<ColumnMap> GetColumnsInfo(IList<string> names, Type type)
		{
			IEnumerable<ColumnMap> result = type
				.FindMembers(
					MemberTypes.Field | MemberTypes.Property,
					BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
					(m, _) =>
					{
						var propertyInfo = m as PropertyInfo;
						if (propertyInfo != null)
						{
							// A property must have both a getter and a setter, private ones
							// included; fields always pass this filter.
							var validProperty = propertyInfo.GetGetMethod(true) != null
								&& propertyInfo.GetSetMethod(true) != null;
							if (!validProperty) return false;
						}
						return true;
					}, null)
				.Select(member => new { member, attrs = member.GetCustomAttributes(typeof(Column.MapColumnAttribute), false) })
				.Where(a => a.attrs.Length > 0)
				.Select(a => new { a.member, colAttr = (Column.MapColumnAttribute)a.attrs[0] })
				.Select(a => new { a, a.colAttr.ColumnName })
				.Select(a => new ColumnMap(a.a.colAttr.ColumnName, a.a.member, a.a.colAttr));

			// When constructor names are given, members not in the list are dropped and the rest
			// take the list's order, so names [B, A] over members A, B, C gives B and then A.
			if (names.Count > 0)
			{
				result = result
					.Select(m => new { m, index = names.IndexOf(m.ColumnName) })
					.Where(a => a.index >= 0)
					.OrderBy(a => a.index)
					.Select(a => a.m);
			}

			return result.ToList().AsReadOnly();
		}

		private Expression<Func<ColumnValue[], TMap>> CreateConstructExpression(
			IList<ColumnValueDescriptor> columns)
		{
			var ctorParameters = _ctor.GetParameters();

			var valuesParam = Expression.Parameter(typeof(ColumnValue[]), "values");

			// The member at position i supplies constructor parameter i, so member order must
			// match parameter order.
			var arguments = _members.Select((info, memberIndex) =>
			{
				var memberType = ctorParameters[memberIndex].ParameterType;
				int index = 0;
				while (index < columns.Count && columns[index].ColumnName != info.ColumnName)
				{
					++index;
				}
				// A member whose column was not retrieved receives the default value of the
				// parameter's type.
				if (index == columns.Count)
				{
					return Expression.Default(memberType);
				}
				ColumnValue columnValue = columns[index].Value;
				var columnExp = Expression.Convert(
					Expression.ArrayIndex(valuesParam, Expression.Constant(index)),
					columnValue.GetType());
				string property = columnValue is ArrayColumnValueBase
					? "Values"
					: columnValue is BlockColumnValue
					? "Stream"
					: "Value";
				Expression valueExp = Expression.Property(columnExp, property);

				var baseType = columnValue.GetType().BaseType;
				if (baseType != null
					&& baseType.IsGenericType
					&& baseType.GetGenericTypeDefinition() == typeof(ColumnValueOfStruct<>)
				)
				{
					// Struct-based column values give a nullable value; for a non-nullable
					// parameter, null becomes the struct's default, so an empty Int32 column
					// passes 0.
					var isNullable = memberType.IsGenericType && memberType.GetGenericTypeDefinition() == typeof(Nullable<>);
					if (!isNullable)
					{
						var structType = baseType.GetGenericArguments()[0];
						valueExp = Expression.Coalesce(valueExp, Expression.Default(structType));
					}
				}

				return valueExp;
			});

			var lambda = Expression.Lambda<Func<ColumnValue[], TMap>>(
				Expression.New(_ctor, arguments),
				valuesParam);
			return lambda;
		}
	}
}
