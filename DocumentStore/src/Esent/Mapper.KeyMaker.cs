/*
 * Looks up an ESENT index by name on an open cursor and builds an action that writes a row's
 * values into that index's key, one segment after another. The action can only be built after the
 * index is found, and the values it receives must follow the index's segment order.
 */
using System;
using System.Linq;
using Microsoft.Isam.Esent.Interop;

namespace CaltaBex.Esent
{
	internal partial class TableMapper<TMap>
	{
		public IndexInfo GetIndex(JET_SESID sessionId, JET_TABLEID idTable, string indexName)
		{
			var index = Api.GetTableIndexes(sessionId, idTable)
				.FirstOrDefault(i => i.Name == indexName);

			// The names are compared exactly and case-sensitively, so a name that does not match
			// throws here instead of returning null.
			if (index == null) throw new Exception("Index not found");
			return index;
		}

		public Action<JET_SESID, JET_TABLEID, object[], KeyType> MakeMakeKey(IndexInfo index)
		{
			// Each segment is paired with its position and with the column attribute of the mapped
			// member that has the same column name; First throws if a segment's column has no
			// mapped member.
			var segments = Indexed(index.IndexSegments)
				.Select(i => new { i, indexSegment = i.Value })
				.Select(a => new
				{
					a,
					attr = _members.First(map => map.ColumnName == a.indexSegment.ColumnName).ColumnAttribute
				})
				.Select(a => new
				{
					Idx = a.a.i.Key,
					a.attr,
				})
				.ToArray();

			Action<JET_SESID, JET_TABLEID, object[], KeyType> action = 
				(sesid, tableid, values, keyType) => 
				Array.ForEach(segments, obj => 
				{
					// Only the first segment starts a new key, and later segments are appended to
					// it, so values[i] must belong to segment i: a two-column index reads
					// values[0] and then values[1].
					var grbit = obj.Idx == 0 
						? MakeKeyGrbit.NewKey
						: (MakeKeyGrbit)0;
					var attribute = obj.attr;
					attribute.MakeKey(sesid, tableid, values[obj.Idx], grbit); 
				});

			return action;
		}
	}
}
