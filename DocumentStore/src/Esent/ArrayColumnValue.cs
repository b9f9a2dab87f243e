/*
 * Reads all values of an ESENT multi-valued column for the current row and converts each one to T.
 * ArrayColumnValue<T> does the read each time Values is accessed, in three retrievals: the first
 * gets the value count, the second gets each value's size, and the third copies the values into
 * buffers of those sizes. The scalar members of the base class return null and zero, so callers
 * get the data through Values.
 */
using System;
using System.Linq;
using Microsoft.Isam.Esent.Interop;

namespace CaltaBex.Esent
{
    internal abstract class ArrayColumnValueBase : BytesColumnValue
    {
        public override object ValueAsObject
        {
            get { return null; }
        }

        public override int Length
        {
            get { return 0; }
        }

        protected override int Size
        {
            get { return 0; }
        }

        public override string ToString()
        {
            return "array";
        }

        protected override void GetValueFromBytes(byte[] value, int startIndex, int count, int err)
        {
        }
    }

    internal class ArrayColumnValue<T> : ArrayColumnValueBase
    {
        private readonly Func<T[]> _getValues;

        public ArrayColumnValue(JET_SESID sessionId, JET_TABLEID idTable, Func<byte[], int, T> convert)
        {
            // The lambda reads Columnid when Values is accessed, not when the constructor runs.
            _getValues = () => GetValues(sessionId, idTable, Columnid, convert);
        }

        private static T[] GetValues(JET_SESID sessionId, JET_TABLEID idTable, JET_COLUMNID idColumn, Func<byte[], int, T> convertor)
        {
            // Requesting itagSequence 0 makes ESENT write the number of values stored in the
            // column back into rc.itagSequence.
            var rc = new JET_RETRIEVECOLUMN { columnid = idColumn, itagSequence = 0 };
            Api.JetRetrieveColumns(sessionId, idTable, new[] { rc }, 1);

            var itagSequence = rc.itagSequence;
            if (itagSequence == 0) {
                return new T[0];
            }

            // Value tags start at 1, so a column with 3 values gets requests for tags 1, 2 and 3.
            // The empty buffers make ESENT report each value's size in cbActual.
            var retrievecolumns = Enumerable.Range(1, itagSequence).Select(
                itag => new JET_RETRIEVECOLUMN { columnid = idColumn, itagSequence = itag, cbData = 0, pvData = new byte[0] }
            ).ToArray();
            Api.JetRetrieveColumns(sessionId, idTable, retrievecolumns, retrievecolumns.Length);

            // Sizes each buffer to the length just reported, so the third retrieval can copy every
            // value in full.
            Array.ForEach(retrievecolumns, jc => {
                                               var len = jc.cbData = jc.cbActual;
                                               jc.pvData = new byte[len];
                                           });

            Api.JetRetrieveColumns(sessionId, idTable, retrievecolumns, retrievecolumns.Length);

            // The converter always gets offset 0 because each value has its own buffer.
            return Array.ConvertAll(retrievecolumns, input => convertor(input.pvData, 0));
        }

        public T[] Values
        {
            get { return _getValues(); }
        }
    }
}
