/*
 * Maps fields and properties of .NET objects onto ESENT table columns through attributes. Each
 * attribute subclass handles one column type and does three jobs: it supplies the ESENT
 * ColumnValue used to read the column, it builds an updater delegate that reads the member by
 * reflection and writes it into the current record, and it encodes a lookup value into an index
 * key with Api.MakeKey. An updater captures the session, table and column it was built for, and it
 * is later called once per object with a flag that marks whether the record is new. Scalar types
 * share one updater path in the base class. Multi-valued array columns go through a
 * pickle/unpickle pair that turns each element into bytes and back.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.IO.Compression;
using System.Text;
using Microsoft.Isam.Esent.Interop;
using Microsoft.Isam.Esent.Interop.Unpublished;
using Newtonsoft.Json;

namespace CaltaBex.Esent {
    /// <summary>
    /// Groups the attribute types and holds no state of its own.
    /// </summary>
    static class Column {
        /// <summary>
        /// Base for every column mapping and may be placed on a field or a property. Each concrete
        /// subclass fixes the column's value type, implements the three abstract factories and
        /// reuses MakeGetter, MakeUpdaterImpl and MakeKeyImpl.
        /// </summary>
        [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
        public abstract class MapColumnAttribute : Attribute {
            /// <summary>
            /// Name of the ESENT column the member maps to. The constructor sets it once and it
            /// cannot change afterwards.
            /// </summary>
            public readonly string ColumnName;

            protected MapColumnAttribute(string columnName) {
                ColumnName = columnName;
            }

            /// <summary>
            /// Builds a reflection-based reader that casts the member's boxed value to T. A field
            /// is read with FieldInfo.GetValue. A property is read through its getter, fetched with
            /// nonPublic set to true so that private getters also work. The cast runs on each call,
            /// so a wrong runtime type fails when the getter is used, not when it is built.
            /// </summary>
            protected static Func<object, T> MakeGetter<T>(MemberInfo member) {
                var field = member as FieldInfo;
                if (field != null) return obj => (T)field.GetValue(obj);
                var prop = member as PropertyInfo;
                if (prop != null) {
                    var get = prop.GetGetMethod(true);
                    return obj => (T)get.Invoke(obj, new object[] { });
                }
                // Reached for any MemberInfo other than a field or a property, for example a
                // method.
                throw new Exception("Mapped field is neither field nor property?!");
            }

            /// <summary>
            /// True only when the member's declared type is a closed Nullable&lt;T&gt;, such as
            /// int? or DateTime?. Any other member kind yields false because type stays null.
            /// </summary>
            private static bool IsNullableField(MemberInfo member) {
                Type type = null;
                
                var field = member as FieldInfo;
                var prop = member as PropertyInfo;

                if (field != null) {
                    type = field.FieldType;
                } else if (prop != null) {
                    type = prop.PropertyType;
                }
               
                return type != null && type.IsGenericType && type.GetGenericTypeDefinition() == typeof (Nullable<>);
            }

            /// <summary>
            /// Shared updater builder for the struct-valued attributes. It first asks ESENT for the
            /// column definition and then returns one of three delegates: a no-op for
            /// engine-maintained columns, a null-aware writer for Nullable&lt;T&gt; members, or a
            /// plain writer that always calls updateValue. The isNew flag is ignored on every path
            /// here.
            /// </summary>
            protected Action<bool, object> MakeUpdaterImpl<T>(JET_SESID sessionId, JET_TABLEID idTable,
                JET_COLUMNID idColumn, MemberInfo member, Action<JET_SESID, JET_TABLEID, JET_COLUMNID, T> updateValue)
                where T : struct {

                JET_COLUMNDEF columnDef;
                // Column metadata is read once, when the updater is built, not each time the
                // updater runs.
                Api.JetGetTableColumnInfo(sessionId, idTable, idColumn, out columnDef);

                var isAutoincrement = (columnDef.grbit & ColumndefGrbit.ColumnAutoincrement) != 0;
                var isVersion = (columnDef.grbit & ColumndefGrbit.ColumnVersion) != 0;

                // The engine fills autoincrement and version columns itself, so the member's value
                // is never written to them.
                if (isAutoincrement || isVersion) {
                    return (_, __) => { };
                }

                if (IsNullableField(member)) {
                    // Reading through T? lets a null member be detected instead of failing when it
                    // is unboxed.
                    var nullableGetter = MakeGetter<T?>(member);

                    return (isNew, obj) => {
                        var value = nullableGetter(obj);
                        if (value != null) {
                            updateValue(sessionId, idTable, idColumn, (T)value);
                        } else {
                            // A null member clears the column, because SetColumn with a null byte
                            // array stores NULL whatever the column's type.
                            Api.SetColumn(sessionId, idTable, idColumn, (byte[]) null);
                        }
                    };
                }

                // For a non-nullable member the getter unboxes straight to T, so the value is
                // always written.
                var getter = MakeGetter<T>(member);

                return (isNew, obj) => {
                    var value = getter(obj);
                    updateValue(sessionId, idTable, idColumn, value);
                };
            }

            /// <summary>
            /// Passes one already-typed value to the Api.MakeKey overload that the subclass chose.
            /// Under ESENT key rules, grbit decides whether this call starts a new key (NewKey) or
            /// appends the next segment of a multi-column key.
            /// </summary>
            protected void MakeKeyImpl<T>(JET_SESID sessionId, JET_TABLEID idTable,
                T value, Action<JET_SESID, JET_TABLEID, T, MakeKeyGrbit> setter, MakeKeyGrbit grbit) {

                setter(sessionId, idTable, value, grbit);
            }

            /// <summary>
            /// Returns the ColumnValue instance used to retrieve this column. The member argument
            /// lets a subclass choose the value kind from the member's type, as BinaryAttribute
            /// does.
            /// </summary>
            internal abstract Microsoft.Isam.Esent.Interop.ColumnValue MakeColumnValue(JET_SESID sessionId,
                JET_TABLEID idTable, MemberInfo targetMember);

            /// <summary>
            /// Returns the delegate that copies the member's value from an object into the current
            /// record. Its bool argument marks a record being inserted rather than updated.
            /// </summary>
            internal abstract Action<bool, object> MakeUpdater(JET_SESID sessionId, JET_TABLEID idTable,
                JET_COLUMNID idColumn, MemberInfo member);

            /// <summary>
            /// Adds value as a key segment of this column's type. Subclasses first convert or cast
            /// the boxed value to their own type.
            /// </summary>
            public abstract void MakeKey(JET_SESID sessionId, JET_TABLEID idTable, object value, MakeKeyGrbit grbit);
        }

        /// <summary>
        /// Each scalar attribute below follows one pattern: a fresh typed ColumnValue for reads,
        /// MakeUpdaterImpl with the matching Api.SetColumn overload for writes, and Convert to
        /// coerce key values.
        /// </summary>
        public class BoolAttribute : MapColumnAttribute {
            public BoolAttribute(string name) : base(name) { }

            internal override Microsoft.Isam.Esent.Interop.ColumnValue MakeColumnValue(JET_SESID sessionId, JET_TABLEID idTable, MemberInfo targetMember) {
                return new BoolColumnValue();
            }

            internal override Action<bool, object> MakeUpdater(JET_SESID sessionId, JET_TABLEID idTable, JET_COLUMNID idColumn, MemberInfo member) {
                return MakeUpdaterImpl<bool>(sessionId, idTable, idColumn, member, Api.SetColumn);
            }

            public override void MakeKey(JET_SESID sessionId, JET_TABLEID idTable, object value, MakeKeyGrbit grbit) {
                // Convert accepts any IConvertible, so a boxed int 1 and the string "True" both
                // become true here.
                MakeKeyImpl(sessionId, idTable, Convert.ToBoolean(value), Api.MakeKey, grbit);
            }
        }

        public class ByteAttribute : MapColumnAttribute {
            public ByteAttribute(string name) : base(name) { }

            internal override Microsoft.Isam.Esent.Interop.ColumnValue MakeColumnValue(JET_SESID sessionId, JET_TABLEID idTable, MemberInfo targetMember) {
                return new ByteColumnValue();
            }

            internal override Action<bool, object> MakeUpdater(JET_SESID sessionId, JET_TABLEID idTable, JET_COLUMNID idColumn, MemberInfo member) {
                return MakeUpdaterImpl<byte>(sessionId, idTable, idColumn, member, Api.SetColumn);
            }

            public override void MakeKey(JET_SESID sessionId, JET_TABLEID idTable, object value, MakeKeyGrbit grbit) {
                MakeKeyImpl(sessionId, idTable, Convert.ToByte(value), Api.MakeKey, grbit);
            }
        }

        public class Int16Attribute : MapColumnAttribute {
            public Int16Attribute(string name) : base(name) { }

            internal override Microsoft.Isam.Esent.Interop.ColumnValue MakeColumnValue(JET_SESID sessionId, JET_TABLEID idTable, MemberInfo targetMember) {
                return new Int16ColumnValue();
            }

            internal override Action<bool, object> MakeUpdater(JET_SESID sessionId, JET_TABLEID idTable, JET_COLUMNID idColumn, MemberInfo member) {
                return MakeUpdaterImpl<short>(sessionId, idTable, idColumn, member, Api.SetColumn);
            }

            public override void MakeKey(JET_SESID sessionId, JET_TABLEID idTable, object value, MakeKeyGrbit grbit) {
                MakeKeyImpl(sessionId, idTable, Convert.ToInt16(value), Api.MakeKey, grbit);
            }
        }

        public class IntAttribute : MapColumnAttribute {
            public IntAttribute(string name) : base(name) { }

            internal override Microsoft.Isam.Esent.Interop.ColumnValue MakeColumnValue(JET_SESID sessionId, JET_TABLEID idTable, MemberInfo targetMember) {
                return new Int32ColumnValue();
            }

            internal override Action<bool, object> MakeUpdater(JET_SESID sessionId, JET_TABLEID idTable, JET_COLUMNID idColumn, MemberInfo member) {
                return MakeUpdaterImpl<int>(sessionId, idTable, idColumn, member, Api.SetColumn);
            }

            public override void MakeKey(JET_SESID sessionId, JET_TABLEID idTable, object value, MakeKeyGrbit grbit) {
                MakeKeyImpl(sessionId, idTable, Convert.ToInt32(value), Api.MakeKey, grbit);
            }
        }

        public class LongAttribute : MapColumnAttribute {
            public LongAttribute(string name) : base(name) { }

            internal override Microsoft.Isam.Esent.Interop.ColumnValue MakeColumnValue(JET_SESID sessionId, JET_TABLEID idTable, MemberInfo targetMember) {
                return new Int64ColumnValue();
            }

            internal override Action<bool, object> MakeUpdater(JET_SESID sessionId, JET_TABLEID idTable, JET_COLUMNID idColumn, MemberInfo member) {
                return MakeUpdaterImpl<long>(sessionId, idTable, idColumn, member, Api.SetColumn);
            }

            public override void MakeKey(JET_SESID sessionId, JET_TABLEID idTable, object value, MakeKeyGrbit grbit) {
                // Convert widens mismatched inputs, so a boxed int 5 becomes 5L before the key is
                // built and callers need not match the column type exactly.
                MakeKeyImpl(sessionId, idTable, Convert.ToInt64(value), Api.MakeKey, grbit);
            }
        }

        public class UInt16Attribute : MapColumnAttribute {
            public UInt16Attribute(string name) : base(name) { }

            internal override Microsoft.Isam.Esent.Interop.ColumnValue MakeColumnValue(JET_SESID sessionId, JET_TABLEID idTable, MemberInfo targetMember) {
                return new UInt16ColumnValue();
            }

            internal override Action<bool, object> MakeUpdater(JET_SESID sessionId, JET_TABLEID idTable, JET_COLUMNID idColumn, MemberInfo member) {
                return MakeUpdaterImpl<ushort>(sessionId, idTable, idColumn, member, Api.SetColumn);
            }

            public override void MakeKey(JET_SESID sessionId, JET_TABLEID idTable, object value, MakeKeyGrbit grbit) {
                MakeKeyImpl(sessionId, idTable, Convert.ToUInt16(value), Api.MakeKey, grbit);
            }
        }

        public class UInt32Attribute : MapColumnAttribute {
            public UInt32Attribute(string name) : base(name) { }

            internal override Microsoft.Isam.Esent.Interop.ColumnValue MakeColumnValue(JET_SESID sessionId, JET_TABLEID idTable, MemberInfo targetMember) {
                return new UInt32ColumnValue();
            }

            internal override Action<bool, object> MakeUpdater(JET_SESID sessionId, JET_TABLEID idTable, JET_COLUMNID idColumn, MemberInfo member) {
                return MakeUpdaterImpl<uint>(sessionId, idTable, idColumn, member, Api.SetColumn);
            }

            public override void MakeKey(JET_SESID sessionId, JET_TABLEID idTable, object value, MakeKeyGrbit grbit) {
                MakeKeyImpl(sessionId, idTable, Convert.ToUInt32(value), Api.MakeKey, grbit);
            }
        }

        public class FloatAttribute : MapColumnAttribute {
            public FloatAttribute(string name) : base(name) { }

            internal override Microsoft.Isam.Esent.Interop.ColumnValue MakeColumnValue(JET_SESID sessionId, JET_TABLEID idTable, MemberInfo targetMember) {
                return new FloatColumnValue();
            }

            internal override Action<bool, object> MakeUpdater(JET_SESID sessionId, JET_TABLEID idTable, JET_COLUMNID idColumn, MemberInfo member) {
                return MakeUpdaterImpl<float>(sessionId, idTable, idColumn, member, Api.SetColumn);
            }

            public override void MakeKey(JET_SESID sessionId, JET_TABLEID idTable, object value, MakeKeyGrbit grbit) {
                MakeKeyImpl(sessionId, idTable, Convert.ToSingle(value), Api.MakeKey, grbit);
            }
        }

        public class DoubleAttribute : MapColumnAttribute {
            public DoubleAttribute(string name) : base(name) { }

            internal override Microsoft.Isam.Esent.Interop.ColumnValue MakeColumnValue(JET_SESID sessionId, JET_TABLEID idTable, MemberInfo targetMember) {
                return new DoubleColumnValue();
            }

            internal override Action<bool, object> MakeUpdater(JET_SESID sessionId, JET_TABLEID idTable, JET_COLUMNID idColumn, MemberInfo member) {
                return MakeUpdaterImpl<double>(sessionId, idTable, idColumn, member, Api.SetColumn);
            }

            public override void MakeKey(JET_SESID sessionId, JET_TABLEID idTable, object value, MakeKeyGrbit grbit) {
                MakeKeyImpl(sessionId, idTable, Convert.ToDouble(value), Api.MakeKey, grbit);
            }
        }

        public class DatetimeAttribute : MapColumnAttribute {
            public DatetimeAttribute(string name) : base(name) { }

            internal override Microsoft.Isam.Esent.Interop.ColumnValue MakeColumnValue(JET_SESID sessionId, JET_TABLEID idTable, MemberInfo targetMember) {
                return new DateTimeColumnValue();
            }

            internal override Action<bool, object> MakeUpdater(JET_SESID sessionId, JET_TABLEID idTable, JET_COLUMNID idColumn, MemberInfo member) {
                return MakeUpdaterImpl<DateTime>(sessionId, idTable, idColumn, member, Api.SetColumn);
            }

            public override void MakeKey(JET_SESID sessionId, JET_TABLEID idTable, object value, MakeKeyGrbit grbit) {
                // Convert.ToDateTime also accepts strings and parses them with the current
                // culture.
                MakeKeyImpl(sessionId, idTable, Convert.ToDateTime(value), Api.MakeKey, grbit);
            }
        }

        /// <summary>
        /// Chooses the byte encoding for TextAttribute: Utf maps to UTF-16 (Encoding.Unicode) and
        /// Ascii maps to ASCII.
        /// </summary>
        public enum TextEncoding {
            Ascii, Utf
        }

        public class TextAttribute : MapColumnAttribute {
            public TextEncoding Encoding { get; private set; }

            /// <summary>
            /// With the one-argument constructor the encoding defaults to Utf.
            /// </summary>
            public TextAttribute(string name) : base(name) {
                Encoding = TextEncoding.Utf;
            }

            public TextAttribute(string name, TextEncoding encoding) : base(name) {
                Encoding = encoding;
            }

            internal override Microsoft.Isam.Esent.Interop.ColumnValue MakeColumnValue(JET_SESID sessionId, JET_TABLEID idTable, MemberInfo targetMember) {
                return new StringColumnValue();
            }

            internal override Action<bool, object> MakeUpdater(JET_SESID sessionId, JET_TABLEID idTable, JET_COLUMNID idColumn, MemberInfo member) {
                var getter = MakeGetter<string>(member);
                // The encoding is resolved once, when the updater is built. Unlike the struct
                // path, no column-definition check is made here, so the value is written on every
                // call.
                var encoding = Encoding == TextEncoding.Utf ? System.Text.Encoding.Unicode : System.Text.Encoding.ASCII;

                return (isNew, obj) => {
                    var value = getter(obj);
                    Api.SetColumn(sessionId, idTable, idColumn, value, encoding);
                };
            }

            public override void MakeKey(JET_SESID sessionId, JET_TABLEID idTable, object value, MakeKeyGrbit bit) {
                // The key bytes use the same encoding that the updater writes, so keys and stored
                // values agree. For example, "ab" gives 4 bytes under Utf and 2 under Ascii.
                // Convert.ToString lets a non-string value such as 42 be keyed as "42".
                var encoding = Encoding == TextEncoding.Utf ? System.Text.Encoding.Unicode : System.Text.Encoding.ASCII;
                var bytes = encoding.GetBytes(Convert.ToString(value));
                MakeKeyImpl(sessionId, idTable, bytes, Api.MakeKey, bit);
            }
        }

        public class GuidAttribute : MapColumnAttribute {
            public GuidAttribute(string name) : base(name) { }

            internal override Microsoft.Isam.Esent.Interop.ColumnValue MakeColumnValue(JET_SESID sessionId, JET_TABLEID idTable, MemberInfo targetMember) {
                return new Microsoft.Isam.Esent.Interop.GuidColumnValue();
            }

            internal override Action<bool, object> MakeUpdater(JET_SESID sessionId, JET_TABLEID idTable, JET_COLUMNID idColumn, MemberInfo member) {
                return MakeUpdaterImpl<Guid>(sessionId, idTable, idColumn, member, Api.SetColumn);
            }

            public override void MakeKey(JET_SESID sessionId, JET_TABLEID idTable, object value, MakeKeyGrbit grbit) {
                // Unlike the other scalar keys, this is a direct unboxing cast, so value must
                // already be a boxed Guid. A GUID in string form throws InvalidCastException.
                MakeKeyImpl(sessionId, idTable, (Guid)value, Api.MakeKey, grbit);
            }
        }

        /// <summary>
        /// Maps a byte array member, or a Stream-typed property, to a binary column.
        /// </summary>
        public class BinaryAttribute : MapColumnAttribute {
            public BinaryAttribute(string name) : base(name) { }

            /// <summary>
            /// Only properties count here, so a Stream-typed field is handled as a byte array
            /// member.
            /// </summary>
            static bool IsStream(MemberInfo targetMember) {
                var prop = targetMember as PropertyInfo;
                return prop != null && typeof(Stream).IsAssignableFrom(prop.PropertyType);
            }

            internal override Microsoft.Isam.Esent.Interop.ColumnValue MakeColumnValue(JET_SESID sessionId, JET_TABLEID idTable, MemberInfo targetMember) {
                if (!IsStream(targetMember)) {
                    return new BytesColumnValue();
                }
                // A Stream property gets a BlockColumnValue bound to the session and table, while
                // a byte[] member gets a plain BytesColumnValue.
                return new BlockColumnValue(sessionId, idTable);
            }

            internal override Action<bool, object> MakeUpdater(JET_SESID sessionId, JET_TABLEID idTable, JET_COLUMNID idColumn, MemberInfo member) {
                // No updater is produced for Stream properties, and this method returns null for
                // them.
                if (IsStream(member)) {
                    return null;
                }

                var getter = MakeGetter<byte[]>(member);
                return (isNew, obj) => {
                    var value = getter(obj);
                    Api.SetColumn(sessionId, idTable, idColumn, value);
                };
            }

            public override void MakeKey(JET_SESID sessionId, JET_TABLEID idTable, object value, MakeKeyGrbit bit) {
                // value must be a byte[], because it is cast, not converted.
                MakeKeyImpl(sessionId, idTable, (byte[])value, Api.MakeKey, bit);
            }
        }

        /// <summary>
        /// Base for multi-valued columns whose member is an array T[]. Each element is stored as
        /// its own value in the column. A pickle function turns the element into bytes and the
        /// matching unpickle function reads it back. The generic work lives in Impl&lt;T&gt; and is
        /// reached through the non-generic IImpl, which keeps the attribute class itself
        /// non-generic.
        /// </summary>
        public abstract class ArrayColumnAttribute : MapColumnAttribute {
            protected static IImpl MakeImpl<T>(Func<T, byte[]> pickle, Func<byte[], int, T> unpickle) {
                return new Impl<T>(pickle, unpickle);
            }

            protected interface IImpl {
                Action<bool, object> MakeUpdater(JET_SESID sessionId, JET_TABLEID idTable, JET_COLUMNID idColumn, MemberInfo member);
                Microsoft.Isam.Esent.Interop.ColumnValue MakeColumnValue(JET_SESID sessionId, JET_TABLEID idTable);
            }

            /// <summary>
            /// Holds one pickle/unpickle pair for element type T. Both are set in the constructor
            /// and are never replaced.
            /// </summary>
            class Impl<T> : IImpl {
                readonly Func<T, byte[]> _pickle;
                /// <summary>
                /// Unpickle takes the bytes and an int, a shape that matches BitConverter.ToInt16,
                /// ToInt32 and ToInt64, where the int is a start offset.
                /// </summary>
                readonly Func<byte[], int, T> _unpickle;

                public Impl(Func<T, byte[]> pickle, Func<byte[], int, T> unpickle) {
                    _pickle = pickle;
                    _unpickle = unpickle;
                }

                /// <summary>
                /// The updater rewrites the whole set of values. For an existing record it first
                /// deletes every stored value, then it appends one value per array element in array
                /// order.
                /// </summary>
                public Action<bool, object> MakeUpdater(JET_SESID sessionId, JET_TABLEID idTable, JET_COLUMNID idColumn, MemberInfo member) {
                    var getter = MakeGetter<T[]>(member);
                    return (isNew, obj) => {
                        // A new record holds no values yet, so the count query and the deletes are
                        // skipped.
                        if (!isNew) {
                            var count = GetValuesCount(sessionId, idTable, idColumn);
                            // Setting a null value at a given itagSequence deletes that entry. The
                            // loop deletes from the highest tag down, so the lower tags it still
                            // has to visit keep their numbers. With 3 stored values it clears tags
                            // 3, 2 and then 1.
                            for (int i = count; i > 0; i--) {
                                var setinfo = new JET_SETINFO { ibLongValue = 0, itagSequence = i };
                                Api.JetSetColumn(sessionId, idTable, idColumn, (byte[])null, 0, SetColumnGrbit.None, setinfo);
                            }
                        }
                        // An itagSequence of 0 appends a new value instead of replacing one, so
                        // each element adds an entry. For example, an int array {7, 9} produces
                        // two 4-byte values from BitConverter.GetBytes.
                        var appendInfo = new JET_SETINFO { itagSequence = 0 };
                        foreach (var item in getter(obj).Select(_pickle)) {
                            Api.JetSetColumn(sessionId, idTable, idColumn, item, item.Length, SetColumnGrbit.None, appendInfo);
                        }
                    };
                }

                /// <summary>
                /// Counts the values in a multi-valued column of the current record. Retrieving
                /// with itagSequence 0 makes ESENT report the number of values in itagSequence
                /// instead of returning data.
                /// </summary>
                static int GetValuesCount(JET_SESID idSession, JET_TABLEID idTable, JET_COLUMNID idColumn) {
                    var retrieveColumn = new JET_RETRIEVECOLUMN { columnid = idColumn, itagSequence = 0 };
                    Api.JetRetrieveColumns(idSession, idTable, new[] { retrieveColumn }, 1);
                    return retrieveColumn.itagSequence;
                }

                public Microsoft.Isam.Esent.Interop.ColumnValue MakeColumnValue(JET_SESID sessionId, JET_TABLEID idTable) {
                    return new ArrayColumnValue<T>(sessionId, idTable, _unpickle);
                }
            }

            readonly IImpl _impl;
            /// <summary>
            /// The subclass supplies the element implementation, and both overrides below delegate
            /// to it unchanged.
            /// </summary>
            protected ArrayColumnAttribute(string name, IImpl impl) : base(name) {
                _impl = impl;
            }

            internal override Microsoft.Isam.Esent.Interop.ColumnValue MakeColumnValue(JET_SESID sessionId, JET_TABLEID idTable, MemberInfo targetMember) {
                return _impl.MakeColumnValue(sessionId, idTable);
            }

            internal override Action<bool, object> MakeUpdater(JET_SESID sessionId, JET_TABLEID idTable, JET_COLUMNID idColumn, MemberInfo member) {
                return _impl.MakeUpdater(sessionId, idTable, idColumn, member);
            }
        }

        public class Int16ArrayAttribute : ArrayColumnAttribute {
            /// <summary>
            /// Elements are pickled with BitConverter, so their byte order follows the machine's
            /// endianness. Each Int16 takes 2 bytes.
            /// </summary>
            public Int16ArrayAttribute(string name) : base(name, MakeImpl<Int16>(BitConverter.GetBytes, BitConverter.ToInt16)) { }

            /// <summary>
            /// The key is built from a single element value, not from the whole array.
            /// </summary>
            public override void MakeKey(JET_SESID sessionId, JET_TABLEID idTable, object value, MakeKeyGrbit grbit) {
                MakeKeyImpl(sessionId, idTable, Convert.ToInt16(value), Api.MakeKey, grbit);
            }

        }

        public class IntArrayAttribute : ArrayColumnAttribute {
            public IntArrayAttribute(string name) : base(name, MakeImpl<Int32>(BitConverter.GetBytes, BitConverter.ToInt32)) { }

            public override void MakeKey(JET_SESID sessionId, JET_TABLEID idTable, object value, MakeKeyGrbit grbit) {
                MakeKeyImpl(sessionId, idTable, Convert.ToInt32(value), Api.MakeKey, grbit);
            }

        }

        public class LongArrayAttribute : ArrayColumnAttribute {
            public LongArrayAttribute(string name) : base(name, MakeImpl<Int64>(BitConverter.GetBytes, BitConverter.ToInt64)) { }

            public override void MakeKey(JET_SESID sessionId, JET_TABLEID idTable, object value, MakeKeyGrbit grbit) {
                MakeKeyImpl(sessionId, idTable, Convert.ToInt64(value), Api.MakeKey, grbit);
            }
        }

        public class UtfStringArrayAttribute : ArrayColumnAttribute {
            /// <summary>
            /// Strings are stored as UTF-8, whereas TextAttribute's Utf is UTF-16. The unpickle
            /// lambda ignores its int argument and decodes the whole buffer.
            /// </summary>
            public UtfStringArrayAttribute(string name) : base(name, MakeImpl<string>(Encoding.UTF8.GetBytes, (bytes, i) => Encoding.UTF8.GetString(bytes))) { }

            public override void MakeKey(JET_SESID sessionId, JET_TABLEID idTable, object value, MakeKeyGrbit bit) {
                // value must be a string, since any other type fails the cast. Its UTF-8 bytes
                // match what the updater stores for each element.
                var encodedBytes = Encoding.UTF8.GetBytes((string)value);
                MakeKeyImpl(sessionId, idTable, encodedBytes, Api.MakeKey, bit);
            }
        }

    }
}
