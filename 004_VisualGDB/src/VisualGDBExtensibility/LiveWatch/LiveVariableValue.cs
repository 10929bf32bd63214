using System;

namespace VisualGDBExtensibility.LiveWatch
{
    /// <summary>
    /// Bytes read from the target and when they were read. Value is null if the memory could not
    /// be read.
    /// </summary>
    public struct LiveVariableValue
    {
        public readonly byte[] Value;
        public readonly DateTime Timestamp;

        public LiveVariableValue(DateTime timestamp, byte[] value)
        {
            Timestamp = timestamp;
            Value = value;
        }

        /// <summary>
        /// Reads a little-endian unsigned number of 1, 2, 4 or 8 bytes from offset.
        /// </summary>
        public ulong ToUlong(int offset = 0, int size = -1)
        {
            if (size < 0)
                size = Value.Length - offset;
            switch (size)
            {
                case 1:
                    return Value[offset];
                case 2:
                    return BitConverter.ToUInt16(Value, offset);
                case 4:
                    return BitConverter.ToUInt32(Value, offset);
                case 8:
                    return BitConverter.ToUInt64(Value, offset);
                default:
                    throw new ArgumentException("Unsupported value size: " + size);
            }
        }
    }
}
