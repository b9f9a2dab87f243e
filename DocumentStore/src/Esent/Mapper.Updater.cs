using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Isam.Esent.Interop;

namespace CaltaBex.Esent
{
	internal partial class TableMapper<TMap>
	{
		/// <summary>
		/// Create optimized mapper from current TMap type instance to current cursor
		/// </summary>
		/// <param name="sessionId">Database session handle</param>
		/// <param name="idTable">Database cursor</param>
		/// <param name="columns">List of columns to update (should be subset of columns projected by TMap)</param>
		/// <returns>Per-row mapping function (from type TMap instance to current cursor)</returns>
		public Action<bool, TMap> MakeUpdater(JET_SESID sessionId, JET_TABLEID idTable, params string[] columns)
		{
			// Each argument may hold several names split on commas or semicolons, so "a,b" and
			// "a", "b" are the same.
			IEnumerable<string> flattenedColumns = columns.SelectMany(s => s.Split(',', ';'));
			var columnNames = new HashSet<string>(flattenedColumns);
			Predicate<string> includeColumn = columnNames.Any() 
				? (Predicate<string>)columnNames.Contains 
				: _ => true;

			// With no names given every mapped column is updated, so only an explicit list is
			// checked for unknown names.
			if (columnNames.Any())
			{
				var missingColumns = flattenedColumns
					.Where(s => _members.All(map => map.ColumnName != s)).ToList();
				if (missingColumns.Any())
				{
					throw new ArgumentException(
						string.Format("Non-existing column(s): '{0}'", string.Join("', '", missingColumns)),
						"columns");
				}
			}

			var updaters = _members
				.Where(m => includeColumn(m.ColumnName))
				.Select(m => new
				{
					m,
					columnId = Api.GetTableColumnid(sessionId, idTable, m.ColumnName)
				})
				.Select(a => new
				{
					a,
					updater = a.m.ColumnAttribute.MakeUpdater(sessionId, idTable, a.columnId, a.m.Member)
				})
				.Where(a => a.updater != null)
				.Select(a => a.updater)
				.ToArray();

			// Updaters run in member order; the flag tells each one whether the row is new.
			Action<bool, TMap> result = (isNew, obj) =>
				Array.ForEach(updaters, action => action(isNew, obj));

			return result;
		}
	}
}
