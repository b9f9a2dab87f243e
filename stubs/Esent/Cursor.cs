// Stand-in for ESENT's table cursors: a position in one index of one table, the key being made,
// an index range and the copy of a record being inserted or replaced.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Isam.Esent.Interop
{
    internal sealed class Cursor
    {
        enum Position { BeforeFirst, On, AfterLast }

        public readonly SessionState Session;
        public readonly Table Table;
        public IndexDef Index;
        public Record Copy;
        public JET_prep Prep;
        Position _position = Position.BeforeFirst;
        Entry _current;
        object[] _limit;
        readonly List<byte[]> _key = new List<byte[]>();

        public Cursor(SessionState session, Table table)
        {
            Session = session;
            Table = table;
        }

        List<Entry> Entries()
        {
            return Table.Entries(Session, Index);
        }

        bool Land(List<Entry> entries, int index)
        {
            if (index < entries.Count && (_limit == null || Table.CompareKeys(Index, entries[index].Key, _limit) <= 0))
            {
                _current = entries[index];
                _position = Position.On;
                return true;
            }
            _position = Position.AfterLast;
            return false;
        }

        public void SetIndex(string name)
        {
            // A null or empty name clears the index, so the cursor then walks records in id order;
            // ESENT instead switches to the table's primary index.
            Index = string.IsNullOrEmpty(name) ? null : Table.Index(name);
            _position = Position.BeforeFirst;
            _limit = null;
        }

        public bool MoveFirst()
        {
            _limit = null;
            return Land(Entries(), 0);
        }

        /// <summary>Goes on after the entry it was on, even when a sibling cursor changed or deleted that row.</summary>
        public bool MoveNext()
        {
            var entries = Entries();
            switch (_position)
            {
                case Position.BeforeFirst: return Land(entries, 0);
                case Position.AfterLast: return false;
                default:
                    var current = _current;
                    return Land(entries, Table.LowerBound(entries, e => Table.CompareEntries(Index, e, current) <= 0 ? -1 : 1));
            }
        }

        public void MakeKey(byte[] data, MakeKeyGrbit grbit)
        {
            if ((grbit & MakeKeyGrbit.NewKey) != 0) _key.Clear();
            _key.Add(data);
        }

        object[] SearchKey()
        {
            if (Index == null) throw Engine.Error(JET_err.InvalidParameter, "No current index to seek on");
            return _key.Take(Index.Columns.Length).Select((data, i) => Table.KeyValue(Table.Column(Index.Columns[i]), data)).ToArray();
        }

        public bool Seek(SeekGrbit grbit)
        {
            var key = SearchKey();
            _limit = null;
            var entries = Entries();
            var index = Table.LowerBound(entries, e => Table.CompareKeys(Index, e.Key, key));
            // Without SeekEQ, every seek lands on the first entry at or above the key, so SeekLT,
            // SeekLE and SeekGT all act as SeekGE here, unlike ESENT.
            if ((grbit & SeekGrbit.SeekEQ) != 0)
            {
                if (index >= entries.Count || Table.CompareKeys(Index, entries[index].Key, key) != 0)
                {
                    _position = Position.AfterLast;
                    return false;
                }
                if ((grbit & SeekGrbit.SetIndexRange) != 0) _limit = key;
            }
            return Land(entries, index);
        }

        /// <summary>The key becomes an inclusive upper limit from the current entry on.</summary>
        public bool SetIndexRange()
        {
            var key = SearchKey();
            if (_position != Position.On || Table.CompareKeys(Index, _current.Key, key) > 0) return false;
            _limit = key;
            return true;
        }

        public void ResetIndexRange()
        {
            _limit = null;
        }

        public long CurrentId
        {
            get
            {
                if (_position != Position.On) throw Engine.Error(JET_err.NoCurrentRecord, "No current record");
                return _current.Id;
            }
        }

        public Record Current
        {
            get
            {
                var record = Table.Visible(Session, CurrentId);
                if (record == null) throw Engine.Error(JET_err.RecordDeleted, "The current record was deleted");
                return record;
            }
        }

        public void Goto(long id)
        {
            var record = Table.Visible(Session, id);
            if (record == null) throw Engine.Error(JET_err.RecordNotFound, "No record for the bookmark");
            var key = Index == null ? new object[0] : Table.Keys(Index, record, false).First();
            _current = new Entry(key, id);
            _position = Position.On;
        }

        /// <summary>The ids within the current range, from the current entry on.</summary>
        public IEnumerable<long> IdsInRange()
        {
            if (_position != Position.On) yield break;
            var entries = Entries();
            var current = _current;
            for (var i = Table.LowerBound(entries, e => Table.CompareEntries(Index, e, current)); i < entries.Count; i++)
            {
                if (_limit != null && Table.CompareKeys(Index, entries[i].Key, _limit) > 0) yield break;
                yield return entries[i].Id;
            }
        }

        public void Prepare(JET_prep prep)
        {
            if (prep == JET_prep.Replace)
            {
                var record = Current;
                CheckLock(record.Id);
                Copy = record.Clone();
            }
            else
            {
                Copy = new Record();
            }
            Prep = prep;
        }

        public Record RequireCopy()
        {
            if (Copy == null) throw Engine.Error(JET_err.UpdateNotPrepared, "No update is prepared");
            return Copy;
        }

        public void SetValue(int columnid, byte[] data, int itag)
        {
            var copy = RequireCopy();
            var column = Table.Column(columnid);
            List<byte[]> values;
            if (!copy.Values.TryGetValue(columnid, out values)) copy.Values[columnid] = values = new List<byte[]>();
            if (!column.Is(ColumndefGrbit.ColumnMultiValued))
            {
                values.Clear();
                if (data != null) values.Add(data);
            }
            else if (itag == 0)
            {
                if (data != null && data.Length > 0) values.Add(data);
            }
            else if (data == null)
            {
                if (itag <= values.Count) values.RemoveAt(itag - 1);
            }
            else if (itag <= values.Count) values[itag - 1] = data;
            else values.Add(data);
        }

        /// <summary>Nothing of the update stays when a check fails; the copy waits for another try or a cancel.</summary>
        public long Save()
        {
            var copy = RequireCopy().Clone();
            if (Prep == JET_prep.Insert)
            {
                copy.Id = Table.NextRecordId++;
                foreach (var column in Table.Columns.Where(c => c.Is(ColumndefGrbit.ColumnAutoincrement)))
                {
                    var next = ++Table.AutoIncrement;
                    copy.Values[column.Id] = new List<byte[]> { column.Type == JET_coltyp.Currency ? BitConverter.GetBytes(next) : BitConverter.GetBytes((int)next) };
                }
            }
            foreach (var column in Table.Columns.Where(c => c.Is(ColumndefGrbit.ColumnVersion)))
            {
                var old = copy.First(column);
                copy.Values[column.Id] = new List<byte[]> { BitConverter.GetBytes((old != null && old.Length >= 4 ? BitConverter.ToInt32(old, 0) : 0) + 1) };
            }
            foreach (var column in Table.Columns.Where(c => c.Is(ColumndefGrbit.ColumnNotNULL)))
            {
                if (copy.First(column) == null) throw Engine.Error(JET_err.NullInvalid, "Column " + column.Name + " may not be NULL");
            }
            foreach (var index in Table.Indexes.Where(i => i.IsUnique))
            {
                foreach (var key in Table.Keys(index, copy, true))
                {
                    var others = Table.Entries(Session, index);
                    var at = Table.LowerBound(others, e => Table.CompareKeys(index, e.Key, key));
                    var taken = Enumerable.Range(at, others.Count - at).TakeWhile(i => Table.CompareKeys(index, others[i].Key, key) == 0)
                        .Any(i => others[i].Id != copy.Id);
                    taken |= Table.Pending.Where(p => p.Key != Session).SelectMany(p => p.Value.Values)
                        .Where(r => r != null && r.Id != copy.Id)
                        .Any(r => Table.Keys(index, r, true).Any(k => Table.CompareKeys(index, k, key) == 0));
                    if (taken) throw Engine.Error(JET_err.KeyDuplicate, "Duplicate key in index " + index.Name);
                }
            }
            if (Prep == JET_prep.Replace) CheckLock(copy.Id);
            Write(copy.Id, copy);
            Copy = null;
            return copy.Id;
        }

        public void Delete()
        {
            var record = Current;
            CheckLock(record.Id);
            Write(record.Id, null);
        }

        /// <summary>A record another session has changed and not yet committed can't be written.</summary>
        void CheckLock(long id)
        {
            if (Table.Pending.Any(p => p.Key != Session && p.Value.ContainsKey(id)))
                throw Engine.Error(JET_err.WriteConflict, "Write conflict");
        }

        /// <summary>Outside a transaction a write commits at once.</summary>
        void Write(long id, Record record)
        {
            Table.Stamp++;
            if (Session.TransactionLevel == 0)
            {
                if (record == null) Table.Rows.Remove(id);
                else Table.Rows[id] = record;
                Table.Database.Save();
                return;
            }
            Dictionary<long, Record> pending;
            if (!Table.Pending.TryGetValue(Session, out pending)) Table.Pending[Session] = pending = new Dictionary<long, Record>();
            pending[id] = record;
            Session.Touched.Add(Table);
        }
    }
}
