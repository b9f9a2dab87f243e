// Stand-in for the managed ESENT wrapper's column values: a value that Api.RetrieveColumns fills
// from the current record through GetValueFromBytes.
using System;
using System.Text;

namespace Microsoft.Isam.Esent.Interop
{
    public abstract class ColumnValue
    {
        /// <summary>The err that GetValueFromBytes gets for a column that holds no value.</summary>
        internal const int ColumnNull = 1004;

        public JET_COLUMNID Columnid { get; set; }

        public abstract object ValueAsObject { get; }

        public abstract int Length { get; }

        protected abstract int Size { get; }

        protected abstract void GetValueFromBytes(byte[] value, int startIndex, int count, int err);

        internal virtual void Fill(byte[] data, JET_CP cp)
        {
            GetValueFromBytes(data ?? new byte[0], 0, data == null ? 0 : data.Length, data == null ? ColumnNull : 0);
        }
    }

    public class BytesColumnValue : ColumnValue
    {
        public byte[] Value { get; set; }

        public override object ValueAsObject { get { return Value; } }

        public override int Length { get { return Value == null ? 0 : Value.Length; } }

        protected override int Size { get { return 0; } }

        protected override void GetValueFromBytes(byte[] value, int startIndex, int count, int err)
        {
            if (err == ColumnNull)
            {
                Value = null;
                return;
            }
            Value = new byte[count];
            Array.Copy(value, startIndex, Value, 0, count);
        }
    }

    public class StringColumnValue : ColumnValue
    {
        Encoding _encoding = Encoding.Unicode;

        public string Value { get; set; }

        public override object ValueAsObject { get { return Value; } }

        public override int Length { get { return Value == null ? 0 : Value.Length * 2; } }

        protected override int Size { get { return 0; } }

        internal override void Fill(byte[] data, JET_CP cp)
        {
            _encoding = cp == JET_CP.ASCII ? Encoding.ASCII : Encoding.Unicode;
            base.Fill(data, cp);
        }

        protected override void GetValueFromBytes(byte[] value, int startIndex, int count, int err)
        {
            Value = err == ColumnNull ? null : _encoding.GetString(value, startIndex, count);
        }
    }

    public abstract class ColumnValueOfStruct<T> : ColumnValue where T : struct
    {
        public T? Value { get; set; }

        public override object ValueAsObject { get { return Value; } }

        public override int Length { get { return Value.HasValue ? Size : 0; } }

        internal abstract T FromBytes(byte[] value, int startIndex);

        protected override void GetValueFromBytes(byte[] value, int startIndex, int count, int err)
        {
            // A value shorter than Size gives null here, and a longer one is read from its first
            // Size bytes. The managed ESENT wrapper throws instead when the byte count is not
            // Size.
            Value = err == ColumnNull || count < Size ? (T?)null : FromBytes(value, startIndex);
        }
    }

    public class BoolColumnValue : ColumnValueOfStruct<bool>
    {
        protected override int Size { get { return 1; } }
        internal override bool FromBytes(byte[] value, int startIndex) { return value[startIndex] != 0; }
    }

    public class ByteColumnValue : ColumnValueOfStruct<byte>
    {
        protected override int Size { get { return 1; } }
        internal override byte FromBytes(byte[] value, int startIndex) { return value[startIndex]; }
    }

    public class Int16ColumnValue : ColumnValueOfStruct<short>
    {
        protected override int Size { get { return 2; } }
        internal override short FromBytes(byte[] value, int startIndex) { return BitConverter.ToInt16(value, startIndex); }
    }

    public class UInt16ColumnValue : ColumnValueOfStruct<ushort>
    {
        protected override int Size { get { return 2; } }
        internal override ushort FromBytes(byte[] value, int startIndex) { return BitConverter.ToUInt16(value, startIndex); }
    }

    public class Int32ColumnValue : ColumnValueOfStruct<int>
    {
        protected override int Size { get { return 4; } }
        internal override int FromBytes(byte[] value, int startIndex) { return BitConverter.ToInt32(value, startIndex); }
    }

    public class UInt32ColumnValue : ColumnValueOfStruct<uint>
    {
        protected override int Size { get { return 4; } }
        internal override uint FromBytes(byte[] value, int startIndex) { return BitConverter.ToUInt32(value, startIndex); }
    }

    public class Int64ColumnValue : ColumnValueOfStruct<long>
    {
        protected override int Size { get { return 8; } }
        internal override long FromBytes(byte[] value, int startIndex) { return BitConverter.ToInt64(value, startIndex); }
    }

    public class FloatColumnValue : ColumnValueOfStruct<float>
    {
        protected override int Size { get { return 4; } }
        internal override float FromBytes(byte[] value, int startIndex) { return BitConverter.ToSingle(value, startIndex); }
    }

    public class DoubleColumnValue : ColumnValueOfStruct<double>
    {
        protected override int Size { get { return 8; } }
        internal override double FromBytes(byte[] value, int startIndex) { return BitConverter.ToDouble(value, startIndex); }
    }

    /// <summary>Dates are kept as OLE automation dates, so they read back with Kind Unspecified.</summary>
    public class DateTimeColumnValue : ColumnValueOfStruct<DateTime>
    {
        protected override int Size { get { return 8; } }
        internal override DateTime FromBytes(byte[] value, int startIndex) { return DateTime.FromOADate(BitConverter.ToDouble(value, startIndex)); }
    }

    public class GuidColumnValue : ColumnValueOfStruct<Guid>
    {
        protected override int Size { get { return 16; } }

        internal override Guid FromBytes(byte[] value, int startIndex)
        {
            var bytes = new byte[16];
            Array.Copy(value, startIndex, bytes, 0, 16);
            return new Guid(bytes);
        }
    }
}
