/*
 * Builds 12-byte ids from a big-endian count of seconds since 1970, five random bytes drawn once
 * per process, and a 24-bit counter shared by all threads. It also parses and prints them as 24
 * hex digits.
 */
using System;
using System.Globalization;
using System.Threading;

namespace CaltaBex.Common {

    /// <summary>
    /// A 12-byte id written as 24 hex digits: seconds since 1970, a number chosen once per
    /// process, and a counter, so ids made later sort after earlier ones.
    /// </summary>
    public struct ObjectId {
        private static readonly byte[] ProcessPart = NewProcessPart();
        /// <summary>
        /// The counter starts at a random value, so ids do not always begin from the same counter.
        /// </summary>
        private static int _counter = new Random().Next(0xFFFFFF);

        private readonly byte[] _bytes;

        private ObjectId(byte[] bytes) {
            _bytes = bytes;
        }

        public static ObjectId GenerateNewId() {
            var bytes = new byte[12];
            var seconds = (uint)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            // Interlocked.Increment gives each concurrent caller its own value; the mask keeps the
            // low 24 bits, so the counter wraps to 0 after 0xFFFFFF.
            var counter = Interlocked.Increment(ref _counter) & 0xFFFFFF;
            // Seconds go in high byte first so the hex text sorts by time: 0x5F5E1000 becomes
            // 5f5e1000 at the start of the string.
            bytes[0] = (byte)(seconds >> 24);
            bytes[1] = (byte)(seconds >> 16);
            bytes[2] = (byte)(seconds >> 8);
            bytes[3] = (byte)seconds;
            Array.Copy(ProcessPart, 0, bytes, 4, 5);
            bytes[9] = (byte)(counter >> 16);
            bytes[10] = (byte)(counter >> 8);
            bytes[11] = (byte)counter;
            return new ObjectId(bytes);
        }

        public static bool TryParse(string s, out ObjectId objectId) {
            objectId = default(ObjectId);
            if (s == null || s.Length != 24)
                return false;
            var bytes = new byte[12];
            for (var i = 0; i < 12; i++) {
                if (!byte.TryParse(s.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out bytes[i]))
                    return false;
            }
            objectId = new ObjectId(bytes);
            return true;
        }

        public override string ToString() {
            // The default ObjectId has no bytes and prints as 24 zeros; otherwise BitConverter's
            // "AB-01-..." form loses its dashes and is lowercased.
            return _bytes == null ? new string('0', 24) : BitConverter.ToString(_bytes).Replace("-", "").ToLowerInvariant();
        }

        private static byte[] NewProcessPart() {
            var part = new byte[5];
            new Random().NextBytes(part);
            return part;
        }
    }
}
