// Stand-in for the ESENT engine: a small managed ISAM store behind the Api statics. Tables of
// records with tagged and multi-valued columns, indexes over sorted keys, cursors with seeks and
// index ranges, one transaction per session whose writes other sessions do not see, write
// conflicts raised at once, and a database file written at each commit and at Term.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Microsoft.Isam.Esent.Interop
{
    internal static class Engine
    {
        /// <summary>Every call runs under this one lock, so sessions on several threads are safe.</summary>
        public static readonly object Sync = new object();
        public static readonly Dictionary<string, Database> Databases = new Dictionary<string, Database>(StringComparer.Ordinal);
        static readonly Dictionary<long, object> Handles = new Dictionary<long, object>();
        static long _nextHandle;

        public static long Register(object value)
        {
            Handles[++_nextHandle] = value;
            return _nextHandle;
        }

        public static T Get<T>(long handle) where T : class
        {
            object value;
            if (!Handles.TryGetValue(handle, out value) || !(value is T))
                throw Error(JET_err.InvalidParameter, "Invalid handle");
            return (T)value;
        }

        public static void Release(long handle)
        {
            Handles.Remove(handle);
        }

        public static EsentErrorException Error(JET_err error, string message)
        {
            return error == JET_err.WriteConflict ? new EsentWriteConflictException() : new EsentErrorException(message, error);
        }

        public static byte[] ToBookmark(long id)
        {
            var bytes = BitConverter.GetBytes(id);
            if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
            return bytes;
        }

        public static long FromBookmark(byte[] bookmark, int length)
        {
            // Bookmarks here are always the 8-byte big-endian record id; ESENT's bookmarks are
            // opaque and can be longer.
            if (bookmark == null || length != 8) throw Error(JET_err.InvalidParameter, "Invalid bookmark");
            var bytes = new byte[8];
            Array.Copy(bookmark, bytes, 8);
            if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
            return BitConverter.ToInt64(bytes, 0);
        }
    }

    internal sealed class InstanceState
    {
        public readonly List<SessionState> Sessions = new List<SessionState>();
        public readonly HashSet<Database> Databases = new HashSet<Database>();
    }

    internal sealed class SessionState
    {
        public InstanceState Instance;
        public int TransactionLevel;
        public readonly HashSet<Table> Touched = new HashSet<Table>();
        public readonly List<Cursor> Cursors = new List<Cursor>();

        public void Begin()
        {
            TransactionLevel++;
        }

        /// <summary>Commits at the outermost level; an inner level's work goes with the outer one.</summary>
        public void Commit()
        {
            if (TransactionLevel == 0) throw Engine.Error(JET_err.NotInTransaction, "Not in a transaction");
            if (--TransactionLevel > 0) return;
            var databases = new HashSet<Database>();
            foreach (var table in Touched)
            {
                Dictionary<long, Record> pending;
                if (!table.Pending.TryGetValue(this, out pending)) continue;
                table.Pending.Remove(this);
                foreach (var change in pending)
                {
                    if (change.Value == null) table.Rows.Remove(change.Key);
                    else table.Rows[change.Key] = change.Value;
                }
                table.Stamp++;
                databases.Add(table.Database);
            }
            Touched.Clear();
            foreach (var database in databases) database.Save();
        }

        /// <summary>Undoes all the session's uncommitted work, whatever the level.</summary>
        public void Rollback()
        {
            if (TransactionLevel == 0) throw Engine.Error(JET_err.NotInTransaction, "Not in a transaction");
            // Every level is undone at once and the level drops to zero; ESENT's JetRollback
            // without its all-levels flag undoes only the innermost level.
            TransactionLevel = 0;
            foreach (var table in Touched)
            {
                table.Pending.Remove(this);
                table.Stamp++;
            }
            Touched.Clear();
        }
    }

    internal sealed class ColumnDef
    {
        public int Id;
        public string Name;
        public JET_coltyp Type;
        public JET_CP Cp;
        public int CbMax;
        public ColumndefGrbit Grbit;
        public byte[] Default;

        public bool Is(ColumndefGrbit flag) { return (Grbit & flag) != 0; }
    }

    internal sealed class IndexDef
    {
        public string Name;
        public CreateIndexGrbit Grbit;
        public string[] Columns;
        public bool[] Descending;

        public bool IsUnique { get { return (Grbit & (CreateIndexGrbit.IndexUnique | CreateIndexGrbit.IndexPrimary)) != 0; } }
    }

    internal sealed class Record
    {
        public long Id;
        public readonly Dictionary<int, List<byte[]>> Values = new Dictionary<int, List<byte[]>>();

        public Record Clone()
        {
            var copy = new Record { Id = Id };
            foreach (var value in Values) copy.Values[value.Key] = new List<byte[]>(value.Value);
            return copy;
        }

        /// <summary>The column's values; a column with none reads its default, if it has one.</summary>
        public IList<byte[]> Get(ColumnDef column)
        {
            List<byte[]> values;
            if (Values.TryGetValue(column.Id, out values) && values.Count > 0) return values;
            return column.Default != null ? new[] { column.Default } : new byte[0][];
        }

        public byte[] First(ColumnDef column)
        {
            var values = Get(column);
            return values.Count > 0 ? values[0] : null;
        }
    }

    internal sealed class Entry
    {
        public readonly object[] Key;
        public readonly long Id;

        public Entry(object[] key, long id)
        {
            Key = key;
            Id = id;
        }
    }

    internal sealed class Table
    {
        public Database Database;
        public string Name;
        public int NextColumnId = 1;
        public long NextRecordId = 1;
        public long AutoIncrement;
        public readonly List<ColumnDef> Columns = new List<ColumnDef>();
        public readonly List<IndexDef> Indexes = new List<IndexDef>();
        public readonly SortedDictionary<long, Record> Rows = new SortedDictionary<long, Record>();
        /// <summary>Each session's uncommitted writes: a record, or null where it deleted one.</summary>
        public readonly Dictionary<SessionState, Dictionary<long, Record>> Pending = new Dictionary<SessionState, Dictionary<long, Record>>();
        /// <summary>Changes on any change of data or layout; the sorted entry lists are kept for one stamp.</summary>
        public long Stamp;
        readonly Dictionary<Tuple<IndexDef, SessionState>, Tuple<long, List<Entry>>> _entries = new Dictionary<Tuple<IndexDef, SessionState>, Tuple<long, List<Entry>>>();

        public ColumnDef Column(int id)
        {
            var column = Columns.FirstOrDefault(c => c.Id == id);
            if (column == null) throw Engine.Error(JET_err.ColumnNotFound, "Column not found");
            return column;
        }

        public ColumnDef Column(string name)
        {
            var column = Columns.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
            if (column == null) throw Engine.Error(JET_err.ColumnNotFound, "Column not found: " + name);
            return column;
        }

        public IndexDef Index(string name)
        {
            var index = Indexes.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
            if (index == null) throw Engine.Error(JET_err.IndexNotFound, "Index not found: " + name);
            return index;
        }

        Dictionary<long, Record> PendingOf(SessionState session)
        {
            Dictionary<long, Record> pending;
            return session != null && Pending.TryGetValue(session, out pending) ? pending : null;
        }

        /// <summary>The record as the session sees it: its own uncommitted version, else the committed one.</summary>
        public Record Visible(SessionState session, long id)
        {
            // Other sessions' commits show at once, even inside a transaction; ESENT instead gives
            // a transaction a snapshot of the data as of its begin.
            Record record;
            var pending = PendingOf(session);
            if (pending != null && pending.TryGetValue(id, out record)) return record;
            Rows.TryGetValue(id, out record);
            return record;
        }

        public IEnumerable<Record> VisibleRecords(SessionState session)
        {
            var pending = PendingOf(session);
            if (pending == null) return Rows.Values;
            return Rows.Keys.Concat(pending.Keys).Distinct().OrderBy(id => id)
                .Select(id => Visible(session, id)).Where(r => r != null);
        }

        /// <summary>The index entries the session sees, in index order; no index gives record id order.</summary>
        public List<Entry> Entries(SessionState session, IndexDef index)
        {
            var key = Tuple.Create(index, PendingOf(session) != null ? session : null);
            Tuple<long, List<Entry>> cached;
            if (_entries.TryGetValue(key, out cached) && cached.Item1 == Stamp) return cached.Item2;
            var entries = index == null
                ? VisibleRecords(session).Select(r => new Entry(new object[0], r.Id)).ToList()
                : VisibleRecords(session).SelectMany(r => Keys(index, r, true).Select(k => new Entry(k, r.Id))).ToList();
            if (index != null) entries.Sort((x, y) => CompareEntries(index, x, y));
            _entries[key] = Tuple.Create(Stamp, entries);
            return entries;
        }

        /// <summary>One key for each combination of the values of multi-valued segments.</summary>
        public IEnumerable<object[]> Keys(IndexDef index, Record record, bool applyNullRules)
        {
            IEnumerable<object[]> keys = new[] { new object[0] };
            foreach (var name in index.Columns)
            {
                var column = Column(name);
                var values = record.Get(column).Select(v => KeyValue(column, v)).ToArray();
                if (values.Length == 0) values = new object[] { null };
                keys = keys.SelectMany(k => values, (k, v) => k.Concat(new[] { v }).ToArray()).ToList();
            }
            if (!applyNullRules) return keys;
            return keys.Where(k =>
                !((index.Grbit & CreateIndexGrbit.IndexIgnoreAnyNull) != 0 && k.Any(v => v == null)) &&
                !((index.Grbit & CreateIndexGrbit.IndexIgnoreNull) != 0 && k.All(v => v == null)) &&
                !((index.Grbit & CreateIndexGrbit.IndexIgnoreFirstNull) != 0 && k.Length > 0 && k[0] == null));
        }

        /// <summary>The comparable form of one stored value of the column's type.</summary>
        public static object KeyValue(ColumnDef column, byte[] value)
        {
            if (value == null) return null;
            switch ((int)column.Type)
            {
                case (int)JET_coltyp.Bit: return value.Length > 0 && value[0] != 0 ? 1L : 0L;
                case (int)JET_coltyp.UnsignedByte: return value.Length > 0 ? (long)value[0] : 0L;
                case (int)JET_coltyp.Short: return value.Length >= 2 ? (long)BitConverter.ToInt16(value, 0) : Integer(value);
                case 17: return value.Length >= 2 ? (long)BitConverter.ToUInt16(value, 0) : Integer(value);
                case (int)JET_coltyp.Long: return value.Length >= 4 ? (long)BitConverter.ToInt32(value, 0) : Integer(value);
                case 14: return value.Length >= 4 ? (long)BitConverter.ToUInt32(value, 0) : Integer(value);
                case (int)JET_coltyp.Currency: return Integer(value);
                case (int)JET_coltyp.IEEESingle: return value.Length >= 4 ? (double)BitConverter.ToSingle(value, 0) : 0d;
                case (int)JET_coltyp.IEEEDouble:
                case (int)JET_coltyp.DateTime: return value.Length >= 8 ? BitConverter.ToDouble(value, 0) : 0d;
                case 16: return value.Length == 16 ? (object)new Guid(value) : value;
                case (int)JET_coltyp.Text:
                case (int)JET_coltyp.LongText:
                    return (column.Cp == JET_CP.ASCII ? Encoding.ASCII : Encoding.Unicode).GetString(value);
                default: return value;
            }
        }

        static long Integer(byte[] value)
        {
            if (value.Length >= 8) return BitConverter.ToInt64(value, 0);
            if (value.Length >= 4) return BitConverter.ToInt32(value, 0);
            if (value.Length >= 2) return BitConverter.ToInt16(value, 0);
            return value.Length > 0 ? value[0] : 0;
        }

        /// <summary>NULL sorts lowest, then empty, then the rest; text ignores case; "-" segments descend.</summary>
        public static int CompareKeys(IndexDef index, object[] x, object[] y)
        {
            var n = Math.Min(x.Length, y.Length);
            for (var i = 0; i < n; i++)
            {
                var c = CompareValues(x[i], y[i]);
                if (index != null && i < index.Descending.Length && index.Descending[i]) c = -c;
                if (c != 0) return c;
            }
            return 0;
        }

        public static int CompareEntries(IndexDef index, Entry x, Entry y)
        {
            var c = CompareKeys(index, x.Key, y.Key);
            return c != 0 ? c : x.Id.CompareTo(y.Id);
        }

        static int CompareValues(object x, object y)
        {
            if (x == null || y == null) return x == null ? (y == null ? 0 : -1) : 1;
            var sx = x as string;
            // Text compares by ordinal code units ignoring case, not by ESENT's locale-based key
            // normalization.
            if (sx != null) return string.Compare(sx, y as string ?? y.ToString(), StringComparison.OrdinalIgnoreCase);
            var bx = x as byte[];
            if (bx != null)
            {
                var by = y as byte[] ?? new byte[0];
                for (var i = 0; i < Math.Min(bx.Length, by.Length); i++)
                    if (bx[i] != by[i]) return bx[i].CompareTo(by[i]);
                return bx.Length.CompareTo(by.Length);
            }
            if (x is long && y is long) return ((long)x).CompareTo((long)y);
            if (x is Guid && y is Guid) return ((Guid)x).CompareTo((Guid)y);
            return Convert.ToDouble(x).CompareTo(Convert.ToDouble(y));
        }

        public static int LowerBound(List<Entry> entries, Func<Entry, int> compare)
        {
            int lo = 0, hi = entries.Count;
            while (lo < hi)
            {
                var mid = (lo + hi) / 2;
                if (compare(entries[mid]) < 0) lo = mid + 1;
                else hi = mid;
            }
            return lo;
        }
    }

    internal sealed class Database
    {
        const string Magic = "ESENT-STAND-IN-1";
        public readonly string Path;
        public readonly Dictionary<string, Table> Tables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);

        public Database(string path)
        {
            Path = path;
        }

        public Table Table(string name)
        {
            Table table;
            if (!Tables.TryGetValue(name ?? string.Empty, out table)) throw Engine.Error(JET_err.ObjectNotFound, "Table not found: " + name);
            return table;
        }

        /// <summary>Writes the committed state; a temporary file keeps the old one whole until the new one is written.</summary>
        public void Save()
        {
            // No transaction log is kept, so each commit rewrites the whole file; ESENT writes log
            // records at commit and database pages later.
            var temp = Path + ".tmp";
            using (var writer = new BinaryWriter(File.Create(temp), Encoding.UTF8))
            {
                writer.Write(Magic);
                writer.Write(Tables.Count);
                foreach (var table in Tables.Values)
                {
                    writer.Write(table.Name);
                    writer.Write(table.NextColumnId);
                    writer.Write(table.NextRecordId);
                    writer.Write(table.AutoIncrement);
                    writer.Write(table.Columns.Count);
                    foreach (var c in table.Columns)
                    {
                        writer.Write(c.Id);
                        writer.Write(c.Name);
                        writer.Write((int)c.Type);
                        writer.Write((int)c.Cp);
                        writer.Write(c.CbMax);
                        writer.Write((int)c.Grbit);
                        WriteBytes(writer, c.Default);
                    }
                    writer.Write(table.Indexes.Count);
                    foreach (var i in table.Indexes)
                    {
                        writer.Write(i.Name);
                        writer.Write((int)i.Grbit);
                        writer.Write(i.Columns.Length);
                        for (var s = 0; s < i.Columns.Length; s++)
                        {
                            writer.Write(i.Columns[s]);
                            writer.Write(i.Descending[s]);
                        }
                    }
                    writer.Write(table.Rows.Count);
                    foreach (var r in table.Rows.Values)
                    {
                        writer.Write(r.Id);
                        writer.Write(r.Values.Count);
                        foreach (var v in r.Values)
                        {
                            writer.Write(v.Key);
                            writer.Write(v.Value.Count);
                            foreach (var bytes in v.Value) WriteBytes(writer, bytes);
                        }
                    }
                }
            }
            if (File.Exists(Path)) File.Delete(Path);
            File.Move(temp, Path);
        }

        public static Database Load(string path)
        {
            var database = new Database(path);
            using (var reader = new BinaryReader(File.OpenRead(path), Encoding.UTF8))
            {
                if (reader.ReadString() != Magic) throw Engine.Error(JET_err.InvalidParameter, "Not a database file: " + path);
                for (var t = reader.ReadInt32(); t > 0; t--)
                {
                    var table = new Table { Database = database, Name = reader.ReadString() };
                    table.NextColumnId = reader.ReadInt32();
                    table.NextRecordId = reader.ReadInt64();
                    table.AutoIncrement = reader.ReadInt64();
                    for (var n = reader.ReadInt32(); n > 0; n--)
                    {
                        table.Columns.Add(new ColumnDef
                        {
                            Id = reader.ReadInt32(), Name = reader.ReadString(), Type = (JET_coltyp)reader.ReadInt32(),
                            Cp = (JET_CP)reader.ReadInt32(), CbMax = reader.ReadInt32(), Grbit = (ColumndefGrbit)reader.ReadInt32(),
                            Default = ReadBytes(reader),
                        });
                    }
                    for (var n = reader.ReadInt32(); n > 0; n--)
                    {
                        var index = new IndexDef { Name = reader.ReadString(), Grbit = (CreateIndexGrbit)reader.ReadInt32() };
                        var segments = reader.ReadInt32();
                        index.Columns = new string[segments];
                        index.Descending = new bool[segments];
                        for (var s = 0; s < segments; s++)
                        {
                            index.Columns[s] = reader.ReadString();
                            index.Descending[s] = reader.ReadBoolean();
                        }
                        table.Indexes.Add(index);
                    }
                    for (var n = reader.ReadInt32(); n > 0; n--)
                    {
                        var record = new Record { Id = reader.ReadInt64() };
                        for (var v = reader.ReadInt32(); v > 0; v--)
                        {
                            var column = reader.ReadInt32();
                            var values = new List<byte[]>();
                            for (var k = reader.ReadInt32(); k > 0; k--) values.Add(ReadBytes(reader));
                            record.Values[column] = values;
                        }
                        table.Rows[record.Id] = record;
                    }
                    database.Tables[table.Name] = table;
                }
            }
            return database;
        }

        static void WriteBytes(BinaryWriter writer, byte[] bytes)
        {
            writer.Write(bytes == null ? -1 : bytes.Length);
            if (bytes != null) writer.Write(bytes);
        }

        static byte[] ReadBytes(BinaryReader reader)
        {
            var length = reader.ReadInt32();
            return length < 0 ? null : reader.ReadBytes(length);
        }
    }
}
