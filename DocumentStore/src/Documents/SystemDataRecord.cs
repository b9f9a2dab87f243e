/*
 * Describes the "$sysdata" table row, a key, a text value and an optional comment, and binds its
 * columns to members through attributes. CreateTable defines the columns and a unique key index
 * only when the table is new. FillTable then inserts the predefined rows, so it is meant to run
 * after the table exists.
 */
using Newtonsoft.Json;
using CaltaBex.Common;
using CaltaBex.Esent;
using CaltaBex.Esent.Column;

namespace CaltaBex.Documents
{
    [MapTable(TableName)]
    internal sealed class SystemDataRecord
    {
        public const string TableName = "$sysdata";
        public const string IdIndexName = "ixkey";

        [Int("key")] public int Key { get; private set; }
        
        [Text("value")] public string Value;

        [Text("comment")] public string Comment { get; private set; }
        
        /// <summary>
        /// The column list follows the constructor's parameter order, so rows read from the table
        /// are built through this constructor.
        /// </summary>
        [MapCtor("key,value,comment")]
        public SystemDataRecord(int key, string value, string comment)
        {
            Key = key;
            Value = value;
            Comment = comment;
        }

        public static void CreateTable(IConnection con)
        {
            using (var table = con.OpenSchema(TableName))
            {
                // An existing table is left as it is, so calling this again never redefines
                // columns or indexes.
                if (!table.IsNew)
                    return;
                table.CreateColumn(new ColumnDefinition("key", ColumnType.Int32) {IsNotNull = true});
                table.CreateColumn(new ColumnDefinition("value", ColumnType.Text) { IsNotNull = true });
                table.CreateColumn(new ColumnDefinition("comment", ColumnType.Text));
                // The unique index allows at most one row per key, so calling FillTable a second
                // time would insert a duplicate Maintenance key.
                table.CreateIndex(new IndexDefinition(IdIndexName, new[] { "key" }) { IsUnique = true });
            }
        }
        public static void FillTable(IConnection connection)
        {
            using (var cursor = connection.OpenForUpdate<SystemDataRecord>())
            {
                var predef = new[]
				 {
					new SystemDataRecord((int) SysValue.Maintenance, "false", "Database is in maintenance mode")
				 
				 };
                foreach (var ix in predef)
                {
                    cursor.Insert(ix);
                }
            }
        }

    }
}
