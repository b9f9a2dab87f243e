/*
 * Converts the library's column and index definitions into ESENT interop structures. A static
 * table maps each ColumnType to a JET column type, and two helpers OR the definition's flag
 * properties into column or index grbits. The index overload also builds the
 * double-null-terminated key string ESENT expects, and it treats a column without a sign prefix as
 * ascending.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Isam.Esent.Interop;
using Microsoft.Isam.Esent.Interop.Vista;
using Microsoft.Isam.Esent.Interop.Windows7;

namespace CaltaBex.Esent {
	class InteropConversion {
		public static readonly InteropConversion Instance = new InteropConversion();

		/// <summary>
		/// A ColumnType missing from this map makes the lookup throw KeyNotFoundException. Text and
		/// AsciiText share LongText and differ only in code page.
		/// </summary>
		static readonly Dictionary<ColumnType, JET_coltyp> ColumnTypeToColtypMapping = new Dictionary<ColumnType, JET_coltyp> {
			{ ColumnType.Binary, JET_coltyp.LongBinary },
			{ ColumnType.Bool, JET_coltyp.Bit },
			{ ColumnType.Byte, JET_coltyp.UnsignedByte },
			{ ColumnType.DateTime, JET_coltyp.DateTime },
			{ ColumnType.Double, JET_coltyp.IEEEDouble },
			{ ColumnType.Float, JET_coltyp.IEEESingle },
			{ ColumnType.Guid, VistaColtyp.GUID },
			{ ColumnType.Int32, JET_coltyp.Long },
			{ ColumnType.Int64, JET_coltyp.Currency },
			{ ColumnType.Int16, JET_coltyp.Short },
			{ ColumnType.Text, JET_coltyp.LongText },
			{ ColumnType.AsciiText, JET_coltyp.LongText },
			{ ColumnType.UInt32, VistaColtyp.UnsignedLong },
			{ ColumnType.UInt16, VistaColtyp.UnsignedShort },
		};

		public static JET_COLUMNDEF CreateJetIndexDefinition(ColumnDefinition definition) {
			var grbit = CalculateColumnGrbit(definition);
			// AsciiText gets the ASCII code page; every other type, including non-text ones, gets
			// Unicode.
			return new JET_COLUMNDEF {
				cbMax = definition.MaxSize,
				coltyp = ColumnTypeToColtypMapping[definition.Type],
				cp = ColumnType.AsciiText == definition.Type ? JET_CP.ASCII : JET_CP.Unicode,
				grbit = grbit
			};
		}

		public static JET_INDEXCREATE CreateJetIndexDefinition(IndexDefinition definition) {
			var grbit = CalculateIndexGrbit(definition);
			// Compute the key definition string.  The first character in each column name
			// indicates the order for the index and must be either '+' for ascending or
			// '-' for descending.  After the last column name, add another '\0' to
			// terminate the string.  For example, an index over last name (ascending)
			// and first name (descending) would be represented as "+LastName\0-FirstName\0\0"
			var keyDescription = new StringBuilder();
			foreach (var columnName in definition.Columns) {
				// Example: columns "Name" and "-Age" produce "+Name\0-Age\0\0".
				if (!columnName.StartsWith("+") && !columnName.StartsWith("-")) {
					keyDescription.Append('+');
				}
				keyDescription.Append(columnName).Append('\0');
			}
			var keyString = keyDescription.Append('\0').ToString();

			// cbKey is the length in chars including both terminators, which is 12 for the example
			// above.
			return new JET_INDEXCREATE {
				szIndexName = definition.Name,
				szKey = keyString,
				cbKey = keyString.Length,
				grbit = grbit,
			};
		}

		static ColumndefGrbit CalculateColumnGrbit(ColumnDefinition definition) {
			var bits = ColumndefGrbit.None;
			if (definition.IsAutoincrement) {
				bits |= ColumndefGrbit.ColumnAutoincrement;
			}
			// IsAutoVersioned and IsVersion both set ColumnVersion, so either one alone gives the
			// same bits.
			if (definition.IsAutoVersioned) {
				bits |= ColumndefGrbit.ColumnVersion;
			}
			if (definition.IsNotNull) {
				bits |= ColumndefGrbit.ColumnNotNULL;
			}
			if (definition.IsVersion) {
				bits |= ColumndefGrbit.ColumnVersion;
			}
			if (definition.AcceptEscrowUpdate) {
				bits |= ColumndefGrbit.ColumnEscrowUpdate;
			}
			if (definition.IsMultiValued) {
				bits |= ColumndefGrbit.ColumnMultiValued;
			}
			if (definition.IsTagged) {
				bits |= ColumndefGrbit.ColumnTagged;
			}
			// Compression is added only for binary and text columns, and only when the ESENT
			// version reports Windows 7 features; otherwise that bit stays off.
			if (EsentVersion.SupportsWindows7Features) {
				if (ColumnType.Binary == definition.Type || ColumnType.AsciiText == definition.Type || ColumnType.Text == definition.Type) {
					bits |= Windows7Grbits.ColumnCompressed;
				}
			}
			return bits;
		}

		/// <summary>
		/// Each flag maps to exactly one CreateIndexGrbit bit; nothing here checks for conflicting
		/// combinations.
		/// </summary>
		static CreateIndexGrbit CalculateIndexGrbit(IndexDefinition definition) {
			var bits = CreateIndexGrbit.None;
			if (definition.IsUnique) {
				bits |= CreateIndexGrbit.IndexUnique;
			}
			if (definition.IsPrimary) {
				bits |= CreateIndexGrbit.IndexPrimary;
			}
			if (definition.RejectNullColumns) {
				bits |= CreateIndexGrbit.IndexDisallowNull;
			}
			if (definition.IgnoreRecordsWithNullKey) {
				bits |= CreateIndexGrbit.IndexIgnoreNull;
			}
			if (definition.IgnoreRecordsWithNullColumn) {
				bits |= CreateIndexGrbit.IndexIgnoreAnyNull;
			}
			if (definition.IgnoreRecordsWhereFirstColumnIsNull) {
				bits |= CreateIndexGrbit.IndexIgnoreFirstNull;
			}
			return bits;
		}
	}
}
