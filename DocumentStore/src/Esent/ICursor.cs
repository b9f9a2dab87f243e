using System;
using System.Data.Common;
using CaltaBex.Common;
using System.Linq.Expressions;
using Microsoft.Isam.Esent.Interop;
using System.IO;
namespace CaltaBex.Esent {
    /// <summary>
    /// Role of a search key: none, or the start or end of a range.
    /// </summary>
    enum KeyType { None, RangeStart, RangeEnd }

    //Usage: 
    //  Reset(); fetch current in a loop: while(cursor.MoveNext()) fetch current...
    //  Start/Move methods will move to the first/last row that matches search key
    //  Seek methods require search key that must fully match the index
    interface ICursor<TMap, T> : IDisposable {
        void Reset();
        /// <summary>
        /// Kept only for old callers; new code calls Reset and then MoveNext.
        /// </summary>
        [Obsolete("Use Reset(); MoveNext();")]
        bool MoveFirst();
        bool MoveNext();

        /// <summary>
        /// Holds the row reached by the last MoveNext that returned true.
        /// </summary>
        T Current { get; }
        /// <summary>
        /// A saved position that Goto can come back to.
        /// </summary>
        Bookmark Bookmark { get; }
        void Goto(Bookmark bookmark);
        Stream OpenStream(string columnName);
    }
}
