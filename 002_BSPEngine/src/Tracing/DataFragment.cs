using System;
using System.Collections.Generic;
using System.Linq;

namespace BSPEngine.Tracing {
    /// <summary>
    /// Identifies a piece of a larger chunk of data. Used to pass explicit partial buffers to functions, without making copies of the data.
    /// </summary>
    public struct DataFragment {
        /// <summary>
        /// Buffer is readonly but Offset and Length are not, so a fragment can be narrowed over the
        /// same buffer without copying.
        /// </summary>
        public readonly byte[] Buffer;
        public int Offset;      // May be modified
        public int Length;      // May be modified

        /// <summary>
        /// Does the fragment contain actual data? If false, there's no buffer, and the offset/length are void.
        /// </summary>
        public bool IsValid { get { return Buffer != null && Length > 0; } }

        public DataFragment(byte[] buffer, int offset, int length) {
            this.Buffer = buffer;
            this.Offset = offset;
            this.Length = length;
        }

        /// <summary>
        /// Combine one or more data fragments into a single byte array.
        /// </summary>
        public static byte[] Combine(IEnumerable<DataFragment> fragments) {
            // Find the total size, and copy the data
            int newSize = 0;
            // The enumerable is materialised once so that a lazy source is not enumerated twice,
            // which could yield different fragments for sizing and copying.
            var fragmentArray = fragments.ToArray();
            foreach(var fragment in fragmentArray)
                newSize += fragment.Length;

            // Fragments are copied in enumeration order, so for lengths 3 and 5 the result is 8
            // bytes with the second fragment starting at index 3.
            int pos = 0;
            var result = new byte[newSize];
            foreach(var fragment in fragmentArray) {
                // IsValid is not checked, so every fragment must have a non-null buffer and an
                // in-range offset and length, or Array.Copy throws.
                Array.Copy(fragment.Buffer, fragment.Offset, result, pos, fragment.Length);
                pos += fragment.Length;
            }
            return result;
        }

        /// <summary>
        /// Wraps a single buffer in an array containing a fragment that covers the entire buffer.
        /// </summary>
        public static DataFragment[] Wrap(byte[] data) {
            // The fragment covers the whole buffer even when it is empty, so Length may be 0 and
            // IsValid false.
            return new DataFragment[] { new DataFragment(data, 0, data.Length) };
        }

        public override string ToString() {
            return $"[{Offset}..+{Length}]";
        }
    }
}
