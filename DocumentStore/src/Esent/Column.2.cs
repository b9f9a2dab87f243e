/*
 * Maps fields and properties of ordinary objects onto ESENT table columns through attributes, one
 * attribute class per column type. Each attribute plays three roles: it hands out a ManagedEsent
 * ColumnValue (or a custom one) for reading, it builds an updater delegate that reads the member
 * by reflection and writes it into the current record, and it turns a plain value into an index
 * key with Api.MakeKey. Updaters capture the session, table and column ids when they are built. At
 * call time they take an isNew flag and the source object, and they need an update already
 * prepared on the table cursor. Only the multi-valued array columns use isNew; they clear old
 * values before appending new ones.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Isam.Esent.Interop;

namespace CaltaBex.Esent
{
    /// <summary>
    /// Holds only nested types: the encoding choice for text columns and the attribute hierarchy
    /// that maps members to columns.
    /// </summary>
    static class Column
    {
        /// <summary>
        /// Picks the byte encoding for TextAttribute: Utf selects Encoding.Unicode (UTF-16) and
        /// Ascii selects Encoding.ASCII, which writes '?' for any character outside ASCII.
        /// </summary>
        public enum TextEncoding
        {
            Ascii,
            Utf
        }

        /// <summary>
        /// Base of all column attributes, allowed on fields and properties. Subclasses fix the
        /// column's value type, so the member type must match the T each subclass passes to the
        /// helpers below, or the casts fail when an updater runs.
        /// </summary>
        [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
        public abstract class MapColumnAttribute : Attribute
        {
            public readonly string ColumnName;

            protected MapColumnAttribute(string columnName)
            {
                ColumnName = columnName;
            }

            /// <summary>
            /// Returns a new ColumnValue each call; only BinaryAttribute looks at targetMember, to
            /// tell Stream properties from byte arrays.
            /// </summary>
            internal abstract ColumnValue MakeColumnValue(JET_SESID sessionId, JET_TABLEID idTable, MemberInfo targetMember);
            /// <summary>
            /// The returned delegate gets (isNew, source object); it may be a no-op, and
            /// BinaryAttribute returns null for Stream members.
            /// </summary>
            internal abstract Action<bool, object> MakeUpdater(JET_SESID sessionId, JET_TABLEID idTable, JET_COLUMNID idColumn, MemberInfo member);

            /// <summary>
            /// Takes a boxed value and builds a key for the table's current index; each subclass
            /// converts the value to its column type first.
            /// </summary>
            public abstract void MakeKey(JET_SESID sessionId, JET_TABLEID idTable, Object value, MakeKeyGrbit grbit);

            /// <summary>
            /// Builds a reflection getter that casts the boxed member value to T. A type mismatch
            /// is not seen here; it throws InvalidCastException only when the getter is called.
            /// GetGetMethod(true) also finds non-public getters.
            /// </summary>
            protected static Func<object, T> MakeGetter<T>(MemberInfo member)
            {
                var fi = member as FieldInfo;
                if (fi != null) return (obj => (T) fi.GetValue(obj));

                var pi = member as PropertyInfo;
                if (pi != null)
                {
                    var mi = pi.GetGetMethod(true);
                    return (obj => (T) mi.Invoke(obj, null));
                }

                // Rejects other MemberInfo kinds, such as methods or events, when the updater is
                // built rather than when it is used.
                throw new Exception("Mapped field is neither field nor property?!");
            }

            /// <summary>
            /// True only for members declared as Nullable&lt;T&gt;; reference types, plain value
            /// types and non-field, non-property members give false.
            /// </summary>
            static bool IsNullableField(MemberInfo member)
            {
                Type t = null;
                var fi = member as FieldInfo;
                var pi = member as PropertyInfo;

                if (fi != null) t = fi.FieldType;
                else if (pi != null) t = pi.PropertyType;

                return t != null && t.IsGenericType && t.GetGenericTypeDefinition() == typeof (Nullable<>);
            }

            /// <summary>
            /// Shared updater builder for fixed-size value columns. It reads the column definition
            /// once at build time, so the delegate it returns does no metadata lookups per write.
            /// </summary>
            protected Action<bool, object> MakeUpdaterImpl<T>(JET_SESID sessionId, JET_TABLEID idTable, JET_COLUMNID idColumn, MemberInfo member, Action<JET_SESID, JET_TABLEID, JET_COLUMNID, T> updateValue)
                where T : struct
            {
                JET_COLUMNDEF definition;
                Api.JetGetTableColumnInfo(sessionId, idTable, idColumn, out definition);
                var wasAutoInc = (definition.grbit & ColumndefGrbit.ColumnAutoincrement) != 0;
                var wasVersion = (definition.grbit & ColumndefGrbit.ColumnVersion) != 0;
                // ESENT assigns autoincrement and version column values itself, so these columns
                // get a delegate that writes nothing, whatever the member holds.
                if (wasAutoInc || wasVersion) return delegate { };

                // A boxed null Nullable<T> casts to a null T?, so this branch can tell "no value"
                // apart from a default such as 0.
                if (IsNullableField(member))
                {
                    var getter = MakeGetter<T?>(member);

                    return (bool isNew, object obj) =>
                    {
                        var value = getter(obj);
                        if (value != null)
                        {
                            updateValue(sessionId, idTable, idColumn, value.Value);
                        }
                        else
                        {
                            // A null member clears the column to NULL instead of writing
                            // default(T).
                            Api.SetColumn(sessionId, idTable, idColumn, null);
                        }
                    };
                }

                {
                    // Plain value types always hold a value, so every call writes the member, and
                    // a member that is 0 or false is stored as that value.
                    var getter = MakeGetter<T>(member);
                    return (bool isNew, object obj) =>
                    {
                        var value = getter(obj);
                        updateValue(sessionId, idTable, idColumn, value);
                    };
                }
            }

            /// <summary>
            /// Forwards to the setter; being generic lets each subclass pass the Api.MakeKey
            /// overload that matches its converted value type.
            /// </summary>
            protected void MakeKeyImpl<T>(JET_SESID sessionId, JET_TABLEID idTable, T value, Action<JET_SESID, JET_TABLEID, T, MakeKeyGrbit> setter, MakeKeyGrbit grbit)
            {
                setter(sessionId, idTable, value, grbit);
            }
        }

        /// <summary>
        /// Maps a bool member to a boolean column.
        /// </summary>
        public class BoolAttribute : MapColumnAttribute
        {
            public BoolAttribute(string name)
                : base(name)
            {
            }

            internal override ColumnValue MakeColumnValue(JET_SESID sessionId, JET_TABLEID idTable, MemberInfo targetMember)
            {
                return new BoolColumnValue();
            }

            internal override Action<bool, object> MakeUpdater(JET_SESID sessionId, JET_TABLEID idTable, JET_COLUMNID idColumn, MemberInfo member)
            {
                return MakeUpdaterImpl<bool>(sessionId, idTable, idColumn, member, Api.SetColumn);
            }

            public override void MakeKey(JET_SESID sessionId, JET_TABLEID idTable, object value, MakeKeyGrbit grbit)
            {
                // Convert.ToBoolean accepts bool, numbers (non-zero is true) and the strings
                // "True"/"False"; other strings throw FormatException.
                var x = Convert.ToBoolean(value);
                MakeKeyImpl(sessionId, idTable, x, Api.MakeKey, grbit);
            }
        }

        /// <summary>
        /// Maps a byte member to an unsigned byte column.
        /// </summary>
        public class ByteAttribute : MapColumnAttribute
        {
            public ByteAttribute(string name)
                : base(name)
            {
            }

            internal override ColumnValue MakeColumnValue(JET_SESID sessionId, JET_TABLEID idTable, MemberInfo targetMember)
            {
                return new ByteColumnValue();
            }

            internal override Action<bool, object> MakeUpdater(JET_SESID sessionId, JET_TABLEID idTable, JET_COLUMNID idColumn, MemberInfo member)
            {
                return MakeUpdaterImpl<byte>(sessionId, idTable, idColumn, member, Api.SetColumn);
            }

            public override void MakeKey(JET_SESID sessionId, JET_TABLEID idTable, object value, MakeKeyGrbit grbit)
            {
                // Out-of-range input throws OverflowException; for example, 300 does not fit in a
                // byte.
                var x = Convert.ToByte(value);
                MakeKeyImpl(sessionId, idTable, x, Api.MakeKey, grbit);
            }
        }

        public class Int16Attribute : MapColumnAttribute
        {
            public Int16Attribute(string name)
                : base(name)
            {
            }

            internal override ColumnValue MakeColumnValue(JET_SESID sessionId, JET_TABLEID idTable, MemberInfo targetMember)
            {
                return new Int16ColumnValue();
            }

            internal override Action<bool, object> MakeUpdater(JET_SESID sessionId, JET_TABLEID idTable, JET_COLUMNID idColumn, MemberInfo member)
            {
                return MakeUpdaterImpl<short>(sessionId, idTable, idColumn, member, Api.SetColumn);
            }

            public override void MakeKey(JET_SESID sessionId, JET_TABLEID idTable, object value, MakeKeyGrbit grbit)
            {
                // Values outside -32768..32767, for example 40000, throw OverflowException instead
                // of being truncated.
                var x = Convert.ToInt16(value);
                MakeKeyImpl(sessionId, idTable, x, Api.MakeKey, grbit);
            }
        }

        public class IntAttribute : MapColumnAttribute
        {
            public IntAttribute(string name)
                : base(name)
            {
            }

            internal override ColumnValue MakeColumnValue(JET_SESID sessionId, JET_TABLEID idTable, MemberInfo targetMember)
            {
                return new Int32ColumnValue();
            }

            internal override Action<bool, object> MakeUpdater(JET_SESID sessionId, JET_TABLEID idTable, JET_COLUMNID idColumn, MemberInfo member)
            {
                return MakeUpdaterImpl<int>(sessionId, idTable, idColumn, member, Api.SetColumn);
            }

            public override void MakeKey(JET_SESID sessionId, JET_TABLEID idTable, object value, MakeKeyGrbit grbit)
            {
                // Convert rounds fractional input to the nearest even number, so 2.5 gives 2 and
                // 3.5 gives 4.
                var x = Convert.ToInt32(value);
                MakeKeyImpl(sessionId, idTable, x, Api.MakeKey, grbit);
            }
        }

        public class LongAttribute : MapColumnAttribute
        {
            public LongAttribute(string name)
                : base(name)
            {
            }

            internal override ColumnValue MakeColumnValue(JET_SESID sessionId, JET_TABLEID idTable, MemberInfo targetMember)
            {
                return new Int64ColumnValue();
            }

            internal override Action<bool, object> MakeUpdater(JET_SESID sessionId, JET_TABLEID idTable, JET_COLUMNID idColumn, MemberInfo member)
            {
                return MakeUpdaterImpl<long>(sessionId, idTable, idColumn, member, Api.SetColumn);
            }

            public override void MakeKey(JET_SESID sessionId, JET_TABLEID idTable, object value, MakeKeyGrbit grbit)
            {
                // A key from a long value; int or string input is widened or parsed first.
                var x = Convert.ToInt64(value);
                MakeKeyImpl(sessionId, idTable, x, Api.MakeKey, grbit);
            }
        }

        public class UInt16Attribute : MapColumnAttribute
        {
            public UInt16Attribute(string name)
                : base(name)
            {
            }

            internal override ColumnValue MakeColumnValue(JET_SESID sessionId, JET_TABLEID idTable, MemberInfo targetMember)
            {
                return new UInt16ColumnValue();
            }

            internal override Action<bool, object> MakeUpdater(JET_SESID sessionId, JET_TABLEID idTable, JET_COLUMNID idColumn, MemberInfo member)
            {
                return MakeUpdaterImpl<ushort>(sessionId, idTable, idColumn, member, Api.SetColumn);
            }

            public override void MakeKey(JET_SESID sessionId, JET_TABLEID idTable, object value, MakeKeyGrbit grbit)
            {
                // Negative input throws OverflowException, since the column is unsigned.
                var x = Convert.ToUInt16(value);
                MakeKeyImpl(sessionId, idTable, x, Api.MakeKey, grbit);
            }
        }

        public class UInt32Attribute : MapColumnAttribute
        {
            public UInt32Attribute(string name)
                : base(name)
            {
            }

            internal override ColumnValue MakeColumnValue(JET_SESID sessionId, JET_TABLEID idTable, MemberInfo targetMember)
            {
                return new UInt32ColumnValue();
            }

            internal override Action<bool, object> MakeUpdater(JET_SESID sessionId, JET_TABLEID idTable, JET_COLUMNID idColumn, MemberInfo member)
            {
                return MakeUpdaterImpl<uint>(sessionId, idTable, idColumn, member, Api.SetColumn);
            }

            public override void MakeKey(JET_SESID sessionId, JET_TABLEID idTable, object value, MakeKeyGrbit grbit)
            {
                // Accepts 0..4294967295; larger or negative values throw OverflowException.
                var x = Convert.ToUInt32(value);
                MakeKeyImpl(sessionId, idTable, x, Api.MakeKey, grbit);
            }
        }

        public class FloatAttribute : MapColumnAttribute
        {
            public FloatAttribute(string name)
                : base(name)
            {
            }

            internal override ColumnValue MakeColumnValue(JET_SESID sessionId, JET_TABLEID idTable, MemberInfo targetMember)
            {
                return new FloatColumnValue();
            }

            internal override Action<bool, object> MakeUpdater(JET_SESID sessionId, JET_TABLEID idTable, JET_COLUMNID idColumn, MemberInfo member)
            {
                return MakeUpdaterImpl<float>(sessionId, idTable, idColumn, member, Api.SetColumn);
            }

            public override void MakeKey(JET_SESID sessionId, JET_TABLEID idTable, object value, MakeKeyGrbit grbit)
            {
                // A double argument is narrowed to float, so the key uses the rounded
                // single-precision value.
                var x = Convert.ToSingle(value);
                MakeKeyImpl(sessionId, idTable, x, Api.MakeKey, grbit);
            }
        }

        public class DoubleAttribute : MapColumnAttribute
        {
            public DoubleAttribute(string name)
                : base(name)
            {
            }

            internal override ColumnValue MakeColumnValue(JET_SESID sessionId, JET_TABLEID idTable, MemberInfo targetMember)
            {
                return new DoubleColumnValue();
            }

            internal override Action<bool, object> MakeUpdater(JET_SESID sessionId, JET_TABLEID idTable, JET_COLUMNID idColumn, MemberInfo member)
            {
                return MakeUpdaterImpl<double>(sessionId, idTable, idColumn, member, Api.SetColumn);
            }

            public override void MakeKey(JET_SESID sessionId, JET_TABLEID idTable, object value, MakeKeyGrbit grbit)
            {
                // Any IConvertible numeric converts; strings are parsed with the current culture.
                var x = Convert.ToDouble(value);
                MakeKeyImpl(sessionId, idTable, x, Api.MakeKey, grbit);
            }
        }

        public class DatetimeAttribute : MapColumnAttribute
        {
            public DatetimeAttribute(string name)
                : base(name)
            {
            }

            internal override ColumnValue MakeColumnValue(JET_SESID sessionId, JET_TABLEID idTable, MemberInfo targetMember)
            {
                return new DateTimeColumnValue();
            }

            internal override Action<bool, object> MakeUpdater(JET_SESID sessionId, JET_TABLEID idTable, JET_COLUMNID idColumn, MemberInfo member)
            {
                return MakeUpdaterImpl<DateTime>(sessionId, idTable, idColumn, member, Api.SetColumn);
            }

            public override void MakeKey(JET_SESID sessionId, JET_TABLEID idTable, object value, MakeKeyGrbit grbit)
            {
                // String input is parsed with the current culture, so the same text can give
                // different keys on different machines.
                var x = Convert.ToDateTime(value);
                MakeKeyImpl(sessionId, idTable, x, Api.MakeKey, grbit);
            }
        }

        public class TextAttribute : MapColumnAttribute
        {
            /// <summary>
            /// Chosen once in the constructor; both MakeUpdater and MakeKey read it, so stored text
            /// and key bytes use the same encoding.
            /// </summary>
            public TextEncoding Encoding { get; private set; }

            /// <summary>
            /// Without an explicit encoding the column uses Utf, which means UTF-16.
            /// </summary>
            public TextAttribute(string name)
                : this(name, TextEncoding.Utf)
            {
            }

            public TextAttribute(string name, TextEncoding encoding)
                : base(name)
            {
                Encoding = encoding;
            }

            internal override ColumnValue MakeColumnValue(JET_SESID sessionId, JET_TABLEID idTable, MemberInfo targetMember)
            {
                return new StringColumnValue();
            }

            internal override Action<bool, object> MakeUpdater(JET_SESID sessionId, JET_TABLEID idTable, JET_COLUMNID idColumn, MemberInfo member)
            {
                var get = MakeGetter<string>(member);
                // The encoding is resolved when the updater is built, not on each write.
                var encoding = Encoding == TextEncoding.Utf ? System.Text.Encoding.Unicode : System.Text.Encoding.ASCII;
                return (bool isNew, object obj) =>
                {
                    var value = get(obj);
                    Api.SetColumn(sessionId, idTable, idColumn, value, encoding);
                };
            }

            public override void MakeKey(JET_SESID sessionId, JET_TABLEID idTable, object value, MakeKeyGrbit bit)
            {
                var encoding = Encoding == TextEncoding.Utf ? System.Text.Encoding.Unicode : System.Text.Encoding.ASCII;
                var str = Convert.ToString(value);
                // Key bytes are produced with the same encoding as the stored text so that a seek
                // compares like with like.
                var bytes = encoding.GetBytes(str);
                MakeKeyImpl(sessionId, idTable, bytes, Api.MakeKey, bit);
            }
        }

        public class GuidAttribute : MapColumnAttribute
        {
            public GuidAttribute(string name)
                : base(name)
            {
            }

            internal override ColumnValue MakeColumnValue(JET_SESID sessionId, JET_TABLEID idTable, MemberInfo targetMember)
            {
                return new GuidColumnValue();
            }

            internal override Action<bool, object> MakeUpdater(JET_SESID sessionId, JET_TABLEID idTable, JET_COLUMNID idColumn, MemberInfo member)
            {
                return MakeUpdaterImpl<Guid>(sessionId, idTable, idColumn, member, Api.SetColumn);
            }

            public override void MakeKey(JET_SESID sessionId, JET_TABLEID idTable, object value, MakeKeyGrbit grbit)
            {
                // The direct unbox needs a boxed Guid; a Guid in string form throws
                // InvalidCastException.
                MakeKeyImpl(sessionId, idTable, (Guid)value, Api.MakeKey, grbit);
            }
        }

        public class BinaryAttribute : MapColumnAttribute
        {
            public BinaryAttribute(string name)
                : base(name)
            {
            }

            /// <summary>
            /// Only properties typed as Stream or a subclass count; a Stream field is treated as a
            /// byte array member.
            /// </summary>
            static bool IsStream(MemberInfo targetMember)
            {
                var pi = targetMember as PropertyInfo;
                return pi != null && typeof(Stream).IsAssignableFrom(pi.PropertyType);
            }

            internal override ColumnValue MakeColumnValue(JET_SESID sessionId, JET_TABLEID idTable, MemberInfo targetMember)
            {
                // Stream properties read through a BlockColumnValue bound to this session and
                // table; other members read as a byte array.
                if (!IsStream(targetMember)) return new BytesColumnValue();
                return new BlockColumnValue(sessionId, idTable);
            }

            internal override Action<bool, object> MakeUpdater(JET_SESID sessionId, JET_TABLEID idTable, JET_COLUMNID idColumn, MemberInfo member)
            {
                // No updater is built for Stream properties, so callers receive null here and must
                // allow for it.
                if (IsStream(member)) return null;

                var get = MakeGetter<byte[]>(member);
                return (bool isNew, object obj) =>
                {
                    var value = get(obj);
                    Api.SetColumn(sessionId, idTable, idColumn, value);
                };
            }

            public override void MakeKey(JET_SESID sessionId, JET_TABLEID idTable, object value, MakeKeyGrbit bit)
            {
                // The value must already be a byte array; no conversion is attempted.
                var x = (byte[]) value;
                MakeKeyImpl(sessionId, idTable, x, Api.MakeKey, bit);
            }
        }

        /// <summary>
        /// Base for multi-valued columns. Each array element is stored as one column value, turned
        /// into bytes and back by the pickle and unpickle functions a subclass supplies.
        /// </summary>
        public abstract class ArrayColumnAttribute : MapColumnAttribute
        {
            /// <summary>
            /// Hides the element type T behind IImpl so the non-generic base can keep one field for
            /// any element type.
            /// </summary>
            protected static IImpl MakeImpl<T>(Func<T, byte[]> pickle, Func<byte[], int, T> unpickle)
            {
                return new Impl<T>(pickle, unpickle);
            }

            protected ArrayColumnAttribute(string name, IImpl impl)
                : base(name)
            {
                _impl = impl;
            }

            /// <summary>
            /// Set once by the constructor; updater and column value both come from it.
            /// </summary>
            readonly IImpl _impl;

            internal override ColumnValue MakeColumnValue(JET_SESID sessionId, JET_TABLEID idTable, MemberInfo targetMember)
            {
                return _impl.MakeColumnValue(sessionId, idTable);
            }

            internal override Action<bool, object> MakeUpdater(JET_SESID sessionId, JET_TABLEID idTable, JET_COLUMNID idColumn, MemberInfo member)
            {
                return _impl.MakeUpdater(sessionId, idTable, idColumn, member);
            }

            /// <summary>
            /// The element-type-free view of Impl&lt;T&gt; that the base delegates to.
            /// </summary>
            protected interface IImpl
            {
                Action<bool, object> MakeUpdater(JET_SESID sessionId, JET_TABLEID idTable, JET_COLUMNID idColumn, MemberInfo member);
                ColumnValue MakeColumnValue(JET_SESID sessionId, JET_TABLEID idTable);
            }

            /// <summary>
            /// Holds the element conversions and builds the array updater and reader for element
            /// type T.
            /// </summary>
            private class Impl<T> : IImpl
            {
                private readonly Func<T, byte[]> _pickle;
                private readonly Func<byte[], int, T> _unpickle;

                public Impl(Func<T, byte[]> pickle, Func<byte[], int, T> unpickle)
                {
                    _pickle = pickle;
                    _unpickle = unpickle;
                }

                public Action<bool, object> MakeUpdater(JET_SESID sessionId, JET_TABLEID idTable, JET_COLUMNID idColumn, MemberInfo member)
                {
                    // The member must be typed as an array of T; a List<T> fails the cast when the
                    // updater runs.
                    var get = MakeGetter<T[]>(member);
                    return (bool isNew, object obj) =>
                    {
                        // must free the values we overwrite, if this isn't a new row
                        if(!isNew)
                            for (var i = GetValuesCount(sessionId, idTable, idColumn); i > 0; i--)
                            {
                                // itagSequence i addresses the i-th value, counting from 1, and
                                // setting it to null removes it. Counting down from the total,
                                // e.g. 3, 2, 1, means each removal leaves the indices still to be
                                // visited in place.
                                var si = new JET_SETINFO { ibLongValue = 0, itagSequence = i,  };
                                Api.JetSetColumn(sessionId, idTable, idColumn, null, 0, SetColumnGrbit.None, si);
                            }

                        // An itagSequence of 0 makes each JetSetColumn append a new value, so the
                        // array {5, 7} ends up as two values stored in array order.
                        JET_SETINFO setinfo = new JET_SETINFO {itagSequence = 0};
                        var value = get(obj);
                        // Each element is pickled on its own; BitConverter uses the machine byte
                        // order, so on little-endian hardware the int 1 becomes the bytes 01 00 00
                        // 00.
                        foreach (var bytes in value.Select(_pickle))
                            Api.JetSetColumn(sessionId, idTable, idColumn, bytes, bytes.Length, SetColumnGrbit.None, setinfo);
                    };
                }

                private static int GetValuesCount(JET_SESID idSession, JET_TABLEID idTable, JET_COLUMNID idColumn)
                {
                    // The request carries no data buffer; the call is made only for the count it
                    // leaves in rc.
                    JET_RETRIEVECOLUMN rc = new JET_RETRIEVECOLUMN{columnid = idColumn, itagSequence = 0};
                    Api.JetRetrieveColumns(idSession, idTable, new[] {rc}, 1);

                    // itagSequence is not a exposed output parameter, but it DOES contain the total count for multi-value
                    // columns... yuck!
                    return rc.itagSequence;
                }

                /// <summary>
                /// The reader gets the unpickle function so each stored value can be turned back
                /// into a T.
                /// </summary>
                public ColumnValue MakeColumnValue(JET_SESID sessionId, JET_TABLEID idTable)
                {
                    return new ArrayColumnValue<T>(sessionId, idTable, _unpickle);
                }
            }
        }

        /// <summary>
        /// Stores short elements as 2-byte values. Its MakeKey takes a single element value, not an
        /// array, for seeking on an index over this column.
        /// </summary>
        public class Int16ArrayAttribute : ArrayColumnAttribute
        {
            public Int16ArrayAttribute(string name)
                : base(name, MakeImpl<short>(BitConverter.GetBytes, BitConverter.ToInt16))
            {
            }

            public override void MakeKey(JET_SESID sessionId, JET_TABLEID idTable, object value, MakeKeyGrbit grbit)
            {
                var x = Convert.ToInt16(value);
                MakeKeyImpl(sessionId, idTable, x, Api.MakeKey, grbit);
            }
        }

        /// <summary>
        /// Stores int elements as 4-byte values; keys are built from one element.
        /// </summary>
        public class IntArrayAttribute : ArrayColumnAttribute
        {
            public IntArrayAttribute(string name)
                : base(name, MakeImpl<int>(BitConverter.GetBytes, BitConverter.ToInt32))
            {
            }

            public override void MakeKey(JET_SESID sessionId, JET_TABLEID idTable, object value, MakeKeyGrbit grbit)
            {
                var x = Convert.ToInt32(value);
                MakeKeyImpl(sessionId, idTable, x, Api.MakeKey, grbit);
            }
        }

        /// <summary>
        /// Stores long elements as 8-byte values; keys are built from one element.
        /// </summary>
        public class LongArrayAttribute : ArrayColumnAttribute
        {
            public LongArrayAttribute(string name)
                : base(name, MakeImpl<long>(BitConverter.GetBytes, BitConverter.ToInt64))
            {
            }

            public override void MakeKey(JET_SESID sessionId, JET_TABLEID idTable, object value, MakeKeyGrbit grbit)
            {
                var x = Convert.ToInt64(value);
                MakeKeyImpl(sessionId, idTable, x, Api.MakeKey, grbit);
            }
        }

        /// <summary>
        /// Stores each string as UTF-8 bytes. The unpickle lambda ignores its int argument and
        /// decodes the whole buffer it is given.
        /// </summary>
        public class UtfStringArrayAttribute : ArrayColumnAttribute
        {
            public UtfStringArrayAttribute(string name)
                : base(name, MakeImpl<string>(Encoding.UTF8.GetBytes, (bytes, i) => Encoding.UTF8.GetString(bytes)))
            {
            }

            public override void MakeKey(JET_SESID sessionId, JET_TABLEID idTable, object value, MakeKeyGrbit bit)
            {
                // The cast requires a string argument, and the key bytes are UTF-8 to match the
                // stored values.
                byte[] bytes = Encoding.UTF8.GetBytes((string)value);
                MakeKeyImpl(sessionId, idTable, bytes, Api.MakeKey, bit);
            }
        }
    }
}
