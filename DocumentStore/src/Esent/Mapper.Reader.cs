/*
 * Builds per-row readers that take a chosen set of columns from an ESENT cursor and construct a
 * TMap instance from them. The constructor gathers the mapped members once. MakeReader then
 * resolves the column ids, creates one reusable ColumnValue per column, and takes a compiled
 * constructor projection from a static cache keyed by type and column set. The function it returns
 * reads the cursor's current row into those ColumnValue objects and then runs the projection, so
 * each call reflects where the cursor is positioned at that moment.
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
		/// <summary>
		/// Ties a database column name to the field or property that holds it and to the attribute
		/// that builds its ColumnValue, key and updater.
		/// </summary>
		private struct ColumnMap
		{
			public readonly string ColumnName;
			public readonly MemberInfo Member;
			public readonly Column.MapColumnAttribute ColumnAttribute;

			public ColumnMap(string columnName, MemberInfo member, Column.MapColumnAttribute columnAttribute)
			{
				ColumnName = columnName;
				Member = member;
				ColumnAttribute = columnAttribute;
			}
		}

		private readonly ConstructorInfo _ctor;
		private readonly IList<ColumnMap> _members;

		public TableMapper()
		{
			var tMap = typeof(TMap);
			_ctor = GetCtor(tMap);
			var ctorAttr = _ctor.GetCustomAttributes(typeof(MapCtorAttribute), false)
				.Cast<MapCtorAttribute>()
				.FirstOrDefault();
			// When the constructor has no MapCtorAttribute, the name list is empty, so
			// GetColumnsInfo neither filters nor reorders the members.
			IList<string> ctorParameterNames = ctorAttr != null ? ctorAttr.Names : new string[0];
			_members = GetColumnsInfo(ctorParameterNames, tMap);
		}

		/// <summary>
		/// Create optimized mapper from current cursor to TMap type
		/// </summary>
		/// <param name="sessionId">Database session handle</param>
		/// <param name="idTable">Database cursor</param>
		/// <param name="retrieveColumns">List of columns to retrieve (should be subset of columns rendered by TMap)</param>
		/// <returns>Per-row mapping function (from cursor to type TMap instance)</returns>
		public Func<TMap> MakeReader(JET_SESID sessionId, JET_TABLEID idTable, IEnumerable<string> retrieveColumns)
		{
			// A null or empty list means every mapped column.
			IEnumerable<string> columnList = retrieveColumns != null && retrieveColumns.Any()
				? retrieveColumns : _members.Select(map => map.ColumnName);

			List<string> columns = columnList.ToList();

			// ColumnValue is a class, so setting Columnid changes the same object that is stored
			// in columnValues and later filled by RetrieveColumns.
			Func<ColumnValue, JET_COLUMNID, ColumnValue> setColumnId = (value, columnid) =>
			{
				value.Columnid = columnid;
				return value;
			};

			var columnNames = new HashSet<string>(columns);
			Predicate<string> includeColumn = columnNames.Any() 
				? (Predicate<string>)columnNames.Contains 
				: _ => true;

			// The arrays are sized by distinct names, so a name repeated in retrieveColumns takes
			// only one slot.
			var descs = new ColumnValueDescriptor[columnNames.Count];
			var columnValues = new ColumnValue[columnNames.Count];
			int index = 0;

			foreach (var memberInfo in _members)
			{
				// Members are visited in _members order, so each slot position follows member
				// order and not the order of retrieveColumns.
				if (includeColumn(memberInfo.ColumnName))
				{
					var columnId = Api.GetTableColumnid(sessionId, idTable, memberInfo.ColumnName);
					var columnValue = memberInfo.ColumnAttribute.MakeColumnValue(sessionId, idTable, memberInfo.Member);
					columnValues[index] = columnValue;
					descs[index] = new ColumnValueDescriptor(setColumnId(columnValue, columnId), memberInfo.ColumnName);
					++index;
				}
			}

			// A requested name with no mapped member leaves the count short. For example, asking
			// for A and X when only A is mapped fills one slot of two and throws.
			if (index != columnNames.Count)
			{
				throw new ArgumentException("Number of found columns doesn't match the the reqested list", "retrieveColumns");
			}

			Func<ColumnValue[], TMap> mapper;
			// The key holds the set of columns and ignores their order. Because slots follow
			// member order, the same set always gives the same slot layout, so a cached projection
			// still fits.
			var cacheKey = new ReaderCacheKey(typeof(TMap), columns);
			lock (_readerLock)
			{
				object cached;
				if (_readerCache.TryGetValue(cacheKey, out cached))
				{
					mapper = (Func<ColumnValue[], TMap>)cached;
				}
				else
				{
					mapper = CreateConstructExpression(descs).Compile();
					_readerCache[cacheKey] = mapper;
				}
			}
			// Each call refills the same captured ColumnValue objects from the current row before
			// projecting them.
			return () =>
			{
				Api.RetrieveColumns(sessionId, idTable, columnValues);
				return mapper(columnValues);
			};
		}

		/// <summary>
		/// Shared by every mapper of the closed generic type and guarded by _readerLock.
		/// </summary>
		private static readonly Dictionary<ReaderCacheKey, object> _readerCache =
			new Dictionary<ReaderCacheKey, object>();
		private static readonly object _readerLock = new object();

		/// <summary>
		/// Cache key to share compiled projections when there are retrieved columns
		/// </summary>
		private struct ReaderCacheKey
		{
			private readonly Type MapType;
			private readonly HashSet<string> Columns;

			public ReaderCacheKey(Type mapType, IEnumerable<string> columns)
			{
				MapType = mapType;
				Columns = new HashSet<string>(columns);
			}

			private bool Equals(ReaderCacheKey other)
			{
				// Order and repeats in the column list do not count, so [A, B] and [B, A] share
				// one cached projection.
				return MapType == other.MapType
					&& Columns.SetEquals(other.Columns);
			}

			public override bool Equals(object obj)
			{
				if (ReferenceEquals(null, obj)) return false;
				return obj is ReaderCacheKey && Equals((ReaderCacheKey)obj);
			}

			public override int GetHashCode()
			{
				return ((MapType != null ? MapType.GetHashCode() : 0) * 397)
					^ (Columns.Aggregate(17, (i, s) => (i * 397) + s.GetHashCode()));
			}
		}

		private struct ColumnValueDescriptor
		{
			public readonly ColumnValue Value;
			public readonly string ColumnName;

			public ColumnValueDescriptor(ColumnValue value, string columnName)
			{
				Value = value;
				ColumnName = columnName;
			}
		}
	}
}
