/*
 * Defines a disposable handle for changing one table's structure: rename or delete it, read its
 * existing columns, and add or drop columns and indexes. ColumnType lists the value kinds a column
 * can be declared with, from Bool through Guid.
 */
using System;
using System.Linq;
using System.Data.Common;
using Microsoft.Isam.Esent.Interop;
namespace CaltaBex.Esent {
    using Microsoft.Isam.Esent.Interop;
    using CaltaBex.Server;

    //https://msdn.microsoft.com/en-us/library/dn249378.aspx?f=255&MSPPError=-2147217396
    enum ColumnType { Bool, Byte, Int16, UInt16,  Int32, UInt32, Int64, Text, AsciiText, Binary, Float, Double, DateTime, Guid }
    
    interface ITableSchema : IDisposable {
        bool IsNew { get; }
        void Rename(string newName);
        void Delete();
        ColumnInfo[] GetColumns(); //from existing table
        void CreateColumn(ColumnDefinition column);
        void DeleteColumn(string name);
        void CreateIndex(IndexDefinition index);
        void DeleteIndex(string name);
    }


}
