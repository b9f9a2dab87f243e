/*
 * Exposes a column as a stream instead of a decoded value. Stream builds a ColumnStream over the
 * stored session, table and column, while the scalar members return null and zero and
 * GetValueFromBytes ignores its input.
 */
using System.IO;

using Microsoft.Isam.Esent.Interop;

namespace CaltaBex.Esent
{
    internal sealed class BlockColumnValue : BytesColumnValue
    {
        private readonly JET_SESID _sessionId;
        private readonly JET_TABLEID _idTable;

        public Stream Stream
        {
            // Each access creates a new stream object, so two reads do not share a position.
            get { return new ColumnStream(_sessionId, _idTable, Columnid); }
        }

        public BlockColumnValue(JET_SESID sessionId, JET_TABLEID idTable)
        {
            _sessionId = sessionId;
            _idTable = idTable;
        }

        public override string ToString()
        {
            return "$stream";
        }

        protected override void GetValueFromBytes(byte[] value, int startIndex, int count, int err)
        {
        }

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
    }
}
