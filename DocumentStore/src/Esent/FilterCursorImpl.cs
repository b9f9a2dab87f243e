/*
 * Walks table records along one named index, with a replaceable filter delegate choosing the
 * positions. The filter receives the session, the table and a key builder for that index. A
 * nullable flag records whether the cursor is not yet positioned, is on a match, or has run out.
 */
using System;
using Microsoft.Isam.Esent.Interop;

namespace CaltaBex.Esent {
	class FilterCursorImpl<TMap, T> : CursorImpl<TMap, T> {
		protected readonly IndexInfo _index;
		protected readonly Action<object[], KeyType> _makeKey;
		/// <summary>
		/// The default filter returns false, so the cursor yields nothing until SetApplyFilter is
		/// called.
		/// </summary>
		Func<JET_SESID, JET_TABLEID, Action<object[], KeyType>, bool> _applyFilter = (_, __, ___) => false;

		public IndexInfo Index { get { return _index; } }

		public FilterCursorImpl(ICursorImpl<TMap, T> tbl, string indexName, bool isReadonly) : base(tbl.Connection, tbl.TableName, isReadonly, tbl.Mapper, tbl.MakeProjection) {
			_index = TableMapper.GetIndex(tbl.Connection, tbl.IdTable, indexName);
			var makeKey = TableMapper.MakeMakeKey(_index);
			_makeKey = (objects, keyType) => makeKey(tbl.Connection, _idTable, objects, keyType);
		}

		public void SetApplyFilter(Func<JET_SESID, JET_TABLEID, Action<object[], KeyType>, bool> filter) {
			_applyFilter = filter;
			// Resetting to null makes the next MoveNext rerun MoveFirst with the new filter.
			_hasCurrent = null;
		}

		public override bool MoveFirst() {
			// The index is selected before the filter runs, so any key the filter builds and seeks
			// on applies to this index.
			Api.JetSetCurrentIndex(_connection, _idTable, _index.Name);
			return (_hasCurrent = _applyFilter(_connection, _idTable, _makeKey)).Value;
		}

		public override bool MoveNext() {
			if (!_hasCurrent.HasValue) return MoveFirst();
			// Past the last match there is nothing more; the position is not inside the filter.
			if (_hasCurrent == false) return false;
			return (_hasCurrent = Api.TryMove(_connection, _idTable, JET_Move.Next, MoveGrbit.None)).Value;
		}
	}
}
