/*
 * Small shared helpers: a trace source named RestApi with an error-level shorthand, reading the
 * rest of a stream into a byte array, and an MD5 hash of a stream.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace ActiveReports.Server.Diagnostics
{
    public static class DiagContext
    {
        public static readonly TraceSource RestApi = new TraceSource("RestApi");

        public static void TraceError(this TraceSource source, string format, params object[] args)
        {
            source.TraceEvent(TraceEventType.Error, 0, format, args);
        }
    }
}

namespace ActiveReports.Server.Extensions
{
    public static class StreamExtensions
    {
        public static byte[] ToByteArray(this Stream stream)
        {
            using (var buffer = new MemoryStream())
            {
                // Copying starts at the stream's current position, so a stream that was partly
                // read gives only the remaining bytes.
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }
    }
}

namespace ActiveReports.Server.Utilities
{
    public static class HashCalculator
    {
        public static byte[] ComputeMD5(Stream data)
        {
            using (var md5 = MD5.Create())
                return md5.ComputeHash(data);
        }
    }
}
