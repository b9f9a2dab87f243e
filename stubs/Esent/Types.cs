// Stand-in for the managed ESENT wrapper (Microsoft.Isam.Esent.Interop): the handles, flags and
// data classes that this project's data layer calls, over the small managed engine in Engine.cs.
using System;
using System.Collections.Generic;

namespace Microsoft.Isam.Esent.Interop
{
    public struct JET_INSTANCE
    {
        internal long Value;
        public static readonly JET_INSTANCE Nil = new JET_INSTANCE();
    }

    public struct JET_SESID
    {
        internal long Value;
        public static readonly JET_SESID Nil = new JET_SESID();
    }

    public struct JET_DBID
    {
        internal long Value;
        public static readonly JET_DBID Nil = new JET_DBID();
    }

    public struct JET_TABLEID : IEquatable<JET_TABLEID>
    {
        internal long Value;
        public static readonly JET_TABLEID Nil = new JET_TABLEID();
        public bool Equals(JET_TABLEID other) { return Value == other.Value; }
        public override bool Equals(object obj) { return obj is JET_TABLEID && Equals((JET_TABLEID)obj); }
        public override int GetHashCode() { return Value.GetHashCode(); }
        public static bool operator ==(JET_TABLEID x, JET_TABLEID y) { return x.Value == y.Value; }
        public static bool operator !=(JET_TABLEID x, JET_TABLEID y) { return x.Value != y.Value; }
    }

    public struct JET_COLUMNID
    {
        internal int Value;
    }

    /// <summary>
    /// The members here take the default numbers 0 to 5, not ESENT's own parameter ids, so casting
    /// one of them to or from an int gives a different parameter than it would in the library.
    /// </summary>
    public enum JET_param { CircularLog, CreatePathIfNotExist, NoInformationEvent, MaxVerPages, MaxOpenTables, LogFileSize }

    public enum JET_coltyp
    {
        Nil = 0, Bit = 1, UnsignedByte = 2, Short = 3, Long = 4, Currency = 5, IEEESingle = 6, IEEEDouble = 7,
        DateTime = 8, Binary = 9, Text = 10, LongBinary = 11, LongText = 12,
    }

    public enum JET_CP { None = 0, Unicode = 1200, ASCII = 1252 }

    [Flags]
    public enum ColumndefGrbit
    {
        None = 0, ColumnFixed = 0x1, ColumnTagged = 0x2, ColumnNotNULL = 0x4, ColumnVersion = 0x8,
        ColumnAutoincrement = 0x10, ColumnMultiValued = 0x400, ColumnEscrowUpdate = 0x800,
    }

    [Flags]
    public enum CreateIndexGrbit
    {
        None = 0, IndexUnique = 0x1, IndexPrimary = 0x2, IndexDisallowNull = 0x4, IndexIgnoreNull = 0x8,
        IndexIgnoreAnyNull = 0x20, IndexIgnoreFirstNull = 0x40,
    }

    [Flags] public enum OpenTableGrbit { None = 0, DenyRead = 0x2, ReadOnly = 0x4 }
    [Flags] public enum CreateDatabaseGrbit { None = 0, OverwriteExisting = 0x200 }
    [Flags] public enum CommitTransactionGrbit { None = 0, LazyFlush = 0x1 }
    [Flags] public enum SeekGrbit { SeekEQ = 0x1, SeekGE = 0x8, SetIndexRange = 0x20 }
    [Flags] public enum SetIndexRangeGrbit { None = 0, RangeInclusive = 0x1, RangeUpperLimit = 0x2 }
    [Flags] public enum MakeKeyGrbit { None = 0, NewKey = 0x1 }
    [Flags] public enum CloseDatabaseGrbit { None = 0 }
    [Flags] public enum AttachDatabaseGrbit { None = 0 }
    [Flags] public enum OpenDatabaseGrbit { None = 0 }
    [Flags] public enum InitGrbit { None = 0 }
    [Flags] public enum RollbackTransactionGrbit { None = 0 }
    [Flags] public enum DupCursorGrbit { None = 0 }
    [Flags] public enum MoveGrbit { None = 0 }
    [Flags] public enum SetColumnGrbit { None = 0 }
    public enum JET_Move { Next = 1 }
    public enum JET_prep { Insert = 0, Replace = 2 }
    public enum JET_TblInfo { Name = 12 }

    public enum JET_err
    {
        Success = 0,
        KeyDuplicate = -1605,
        WriteConflict = -1102,
        ObjectNotFound = -1305,
        ColumnNotFound = -1507,
        IndexNotFound = -1404,
        NoCurrentRecord = -1603,
        RecordDeleted = -1017,
        RecordNotFound = -1601,
        NullInvalid = -1504,
        TableDuplicate = -1303,
        ColumnDuplicate = -1508,
        IndexDuplicate = -1403,
        DatabaseDuplicate = -1201,
        FileNotFound = -1811,
        NotInTransaction = -1054,
        UpdateNotPrepared = -1609,
        InvalidParameter = -1003,
    }

    public class JET_COLUMNDEF
    {
        public JET_coltyp coltyp;
        public JET_CP cp;
        public int cbMax;
        public ColumndefGrbit grbit;
    }

    public class JET_INDEXCREATE
    {
        public string szIndexName;
        public string szKey;
        public int cbKey;
        public CreateIndexGrbit grbit;
    }

    public class JET_RETRIEVECOLUMN
    {
        public JET_COLUMNID columnid;
        public byte[] pvData;
        public int cbData;
        public int cbActual;
        public int itagSequence;
    }

    public class JET_SETINFO
    {
        public int ibLongValue;
        public int itagSequence;
    }

    /// <summary>
    /// This stub gives only the column's name, while the library's column info also carries the
    /// column id, type, code page, maximum length, default value and flags.
    /// </summary>
    public sealed class ColumnInfo
    {
        internal ColumnInfo(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>
    /// This stub gives only the column name, while the library's segment also says the column type,
    /// whether it sorts ascending and whether the text is ASCII.
    /// </summary>
    public sealed class IndexSegment
    {
        internal IndexSegment(string columnName)
        {
            ColumnName = columnName;
        }

        public string ColumnName { get; private set; }
    }

    /// <summary>
    /// This stub gives only the name and segments, while the library's index info also has the
    /// index flags and counts of keys, entries and pages.
    /// </summary>
    public sealed class IndexInfo
    {
        internal IndexInfo(string name, IList<IndexSegment> segments)
        {
            Name = name;
            IndexSegments = segments;
        }

        public string Name { get; private set; }
        public IList<IndexSegment> IndexSegments { get; private set; }
    }

    public class EsentErrorException : Exception
    {
        public EsentErrorException(string message, JET_err error) : base(message)
        {
            Error = error;
        }

        public JET_err Error { get; private set; }
    }

    public sealed class EsentWriteConflictException : EsentErrorException
    {
        public EsentWriteConflictException() : base("Write conflict with another session", JET_err.WriteConflict) { }
    }

    public static class SystemParameters
    {
        public static int BookmarkMost { get { return 256; } }
    }

    /// <summary>
    /// The value here is fixed, while in the library it depends on which ESENT version the machine
    /// has.
    /// </summary>
    public static class EsentVersion
    {
        /// <summary>The stand-in has none of the Windows 7 extras (log replay options, compression).</summary>
        public static bool SupportsWindows7Features { get { return false; } }
    }
}

namespace Microsoft.Isam.Esent.Interop.Vista
{
    public static class VistaColtyp
    {
        public const JET_coltyp UnsignedLong = (JET_coltyp)14;
        public const JET_coltyp UnsignedShort = (JET_coltyp)17;
        public const JET_coltyp GUID = (JET_coltyp)16;
    }
}

namespace Microsoft.Isam.Esent.Interop.Windows7
{
    public static class Windows7Grbits
    {
        public const InitGrbit ReplayIgnoreLostLogs = (InitGrbit)0x80;
        public const ColumndefGrbit ColumnCompressed = (ColumndefGrbit)0x80000;
    }
}

namespace Microsoft.Isam.Esent.Interop.Unpublished
{
    internal static class Namespace
    {
    }
}
