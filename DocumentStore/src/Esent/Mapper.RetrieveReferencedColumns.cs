/*
 * Walks a projection expression and yields the column names it reads from TMap members, recursing
 * into constructor arguments and into both sides of binary operators. Other node kinds, such as
 * method calls or conversions, add nothing, and neither do members without exactly one
 * MapColumnAttribute. A column that appears several times is yielded each time.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace CaltaBex.Esent
{
	internal partial class TableMapper<TMap>
	{
		public static IEnumerable<string> RetrieveReferencedColumns(Expression projection)
		{
			var ctorExpression = projection as NewExpression;
			if (ctorExpression != null)
			{
				foreach (var name in ctorExpression.Arguments.SelectMany(a => RetrieveReferencedColumns(a), (a, c) => c))
				{
					yield return name;
				}
			}

			var memberExpression = projection as MemberExpression;
			if (memberExpression != null)
			{
				// Only members read directly off a TMap instance count, so members of nested
				// objects and static members are not listed.
				if (memberExpression.Expression != null && memberExpression.Expression.Type == typeof(TMap))
				{
					var attr = memberExpression.Member.GetCustomAttributes(typeof(Column.MapColumnAttribute), false);
					if (attr.Length == 1)
					{
						var colAttr = (Column.MapColumnAttribute)attr[0];
						yield return colAttr.ColumnName;
					}
				}
			}

			var binaryExpression = projection as BinaryExpression;
			if (binaryExpression != null)
			{
				foreach (var name in new[] { binaryExpression.Left, binaryExpression.Right }
					.SelectMany(a => RetrieveReferencedColumns(a), (a, c) => c))
				{
					yield return name;
				}
			}
		}
	}
}
