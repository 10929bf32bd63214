/*
 * Describes and renders memory-window items according to a MemoryWindowFormat, and serves bytes
 * from a ReadableMemory block to memory-reader callers. MemoryWindowFormatWrapper holds one format
 * whose width, number style and text encoding drive item size, column width, parsing from raw
 * bytes, value text and character decoding. Its setters raise change notifications so bound views
 * re-read the values. EnumToBooleanMatcher converts between a bound value and a true/false match
 * against the converter parameter. BackgroundMemoryBlockReader hands out read operations that copy
 * from the shared block only when Start or RunSynchronously is called.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows.Data;
using VisualGDB.Interfaces.Plugins;

namespace AlviVia
{
    public class MemoryWindowFormatWrapper : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared state read by every member; the three property setters change it in place, and
        /// Format replaces it.
        /// </summary>
        private MemoryWindowFormat _Format;

        /// <summary>
        /// Fixed column widths for floating items, used instead of measuring a sample value: 25
        /// characters for Double and 17 for Float.
        /// </summary>
        const int FormattedDoubleSize = 4 + 1 + 17 + 3;
        const int FormattedFloatSize = 4 + 1 + 9 + 3;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Each of the three property setters changes only its own part of _Format and raises
        /// PropertyChanged for that name alone; none of them raises FormatChanged.
        /// </summary>
        public MemoryWindowDataWidth DataWidth
        {
            get { return _Format.DataWidth; }
            set
            {
                _Format.DataWidth = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DataWidth"));
            }
        }

        public MemoryWindowDataFormat DataFormat
        {
            get { return _Format.DataFormat; }
            set
            {
                _Format.DataFormat = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DataFormat"));
            }
        }

        public MemoryWindowTextFormat TextFormat
        {
            get { return _Format.TextFormat; }
            set
            {
                _Format.TextFormat = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("TextFormat"));
            }
        }

        public event EventHandler FormatChanged;

        public MemoryWindowFormat Format
        {
            get { return _Format; }
            // Replacing the whole format raises PropertyChanged for all three sub-properties so
            // bindings re-read them, then FormatChanged, which only this setter raises.
            set {
                _Format = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DataFormat"));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("TextFormat"));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DataWidth"));
                FormatChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Bytes consumed per item by ParseItem; Float and Double share sizes with the 4- and
        /// 8-byte integers, and an unrecognised width falls back to 1.
        /// </summary>
        public int ItemSizeInBytes
        {
            get {
                switch (_Format.DataWidth)
                {
                    case MemoryWindowDataWidth.OneByte: return 1;
                    case MemoryWindowDataWidth.TwoBytes: return 2;
                    case MemoryWindowDataWidth.FourBytes:
                    case MemoryWindowDataWidth.Float:
                        return 4;
                    case MemoryWindowDataWidth.EightBytes:
                    case MemoryWindowDataWidth.Double:
                        return 8;
                }

                return 1;
            }
        }

        public int TextItemSizeInBytes
        {
            get {
                if (_Format.TextFormat == MemoryWindowTextFormat.Unicode)
                    return 2;
                return 1;
            }
        }

        /// <summary>
        /// Returns the sample value with the most characters for the current width, so its
        /// formatted length gives a column width. Signed types use the minimum because the minus
        /// sign adds a character: -32768 is 6 characters against 65535's 5. Unrecognised widths
        /// yield the value 2.
        /// </summary>
        private object GetLongestValueOfCurrentType(bool signed)
        {
            switch (_Format.DataWidth)
            {
                case MemoryWindowDataWidth.OneByte: return signed ? -128 : 255;
                case MemoryWindowDataWidth.TwoBytes: return signed ? (object)(Int16)(-32768) : (UInt16)65535;
                case MemoryWindowDataWidth.FourBytes: return signed ? (object)(Int32)(Int32.MinValue) : (UInt32)UInt32.MaxValue;
                case MemoryWindowDataWidth.EightBytes: return signed ? (object)(Int64)(Int64.MinValue) : (UInt64)UInt64.MaxValue;
                case MemoryWindowDataWidth.Float: return float.MinValue;
                case MemoryWindowDataWidth.Double: return double.MinValue;
            }

            return 2;
        }

        public int FormattedItemSizeInChars
        {
            get {
                switch(_Format.DataWidth)
                {
                    case MemoryWindowDataWidth.Double: return FormattedDoubleSize;
                    case MemoryWindowDataWidth.Float: return FormattedFloatSize;
                }
                // Measured rather than fixed: FourBytes in Hex takes UInt32.MaxValue, formatted as
                // "ffffffff" (8 chars); FourBytes Signed takes Int32.MinValue, "-2147483648" (11
                // chars). Hex is not Signed, so hex columns are always measured from the unsigned
                // maximum.
                return FormatValueWithoutPadding(GetLongestValueOfCurrentType(_Format.DataFormat == MemoryWindowDataFormat.Signed)).Length;
            }
        }
        public string FormatValueWithoutPadding(object value)
        {
            if (_Format.DataFormat == MemoryWindowDataFormat.Hex)
                return string.Format("{0:x}", value);
            return string.Format("{0}", value);
        }
        /// <summary>
        /// Float and Double use general format right-aligned in maxWidth. Integers in Hex are
        /// zero-filled to maxWidth digits, so 31 with maxWidth 4 gives "001f"; otherwise the
        /// decimal value is right-aligned with spaces, giving "  31".
        /// </summary>
        public string FormatValueWithPadding(object value, int maxWidth)
        {
            switch (_Format.DataWidth )
            {
                case MemoryWindowDataWidth.Float:
                case MemoryWindowDataWidth.Double:
                    return string.Format("{0:G}", value).PadLeft(maxWidth);
            }

            if (_Format.DataFormat == MemoryWindowDataFormat.Hex)
                return string.Format("{0:x" + maxWidth.ToString() + "}", value);
            return string.Format("{0," + maxWidth.ToString() + "}", value);
        }
        /// <summary>
        /// Reads one item at offset with BitConverter, which follows the machine's byte order. Only
        /// the Signed format selects signed 2-, 4- and 8-byte types; any other format reads them
        /// unsigned, and OneByte always returns an unsigned byte. The array must hold
        /// ItemSizeInBytes bytes from offset, or BitConverter throws.
        /// </summary>
        public object ParseItem(byte[] bytes, int offset)
        {
            switch (_Format.DataWidth)
            {
                case MemoryWindowDataWidth.OneByte: return bytes[offset];
                case MemoryWindowDataWidth.TwoBytes:
                    if (_Format.DataFormat == MemoryWindowDataFormat.Signed)
                        return BitConverter.ToInt16(bytes, offset);
                    return BitConverter.ToUInt16(bytes, offset);
                case MemoryWindowDataWidth.FourBytes:
                    if (_Format.DataFormat == MemoryWindowDataFormat.Signed)
                        return BitConverter.ToInt32(bytes, offset);
                    return BitConverter.ToUInt32(bytes, offset);
                case MemoryWindowDataWidth.EightBytes:
                    if (_Format.DataFormat == MemoryWindowDataFormat.Signed)
                        return BitConverter.ToInt64(bytes, offset);
                    return BitConverter.ToUInt64(bytes, offset);
                case MemoryWindowDataWidth.Float:
                    return BitConverter.ToSingle(bytes, offset);
                case MemoryWindowDataWidth.Double:
                    return BitConverter.ToDouble(bytes, offset);
            }

            return bytes[offset];
        }

        /// <summary>
        /// Decodes the characters shown beside an item. Non-Unicode text uses ASCII over the item's
        /// bytes, one char per byte; Unicode uses UTF-16 little-endian over them, so a FourBytes
        /// item gives two chars.
        /// </summary>
        public char[] ConvertToChars(byte[] bytes, int offset)
        {
            if (_Format.TextFormat == MemoryWindowTextFormat.Unicode)
            {
                if (ItemSizeInBytes < 2)     //Unicode can't be represented with 1 byte
                {
                    // With one-byte items only an even offset that still has a following byte
                    // starts a character: offset 3 gives no chars, while offset 4 in a 6-byte
                    // array decodes bytes 4 and 5.
                    if ((offset % 2) != 0 || offset + 1 >= bytes.Length)
                        return new char[0];

                    return Encoding.Unicode.GetChars(bytes, offset, Math.Max(ItemSizeInBytes, 2));
                }

                return Encoding.Unicode.GetChars(bytes, offset, ItemSizeInBytes);
            }

            return Encoding.ASCII.GetChars(bytes, offset, ItemSizeInBytes);
        }
    }

    public class EnumToBooleanMatcher : IValueConverter
    {
        /// <summary>
        /// Returns true when the bound value equals the parameter; value must be non-null because
        /// Equals is called on it.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value.Equals(parameter);
        }

        /// <summary>
        /// Only a true input maps back to the parameter; false or a non-bool returns
        /// DependencyProperty.UnsetValue, which signals that the converter produced no value.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool && (bool)value)
                return parameter;

            return System.Windows.DependencyProperty.UnsetValue;
        }
    }

    /// <summary>
    /// Serves reads from one ReadableMemory block. ReadAsync ignores the live-engine and annotation
    /// flags and returns an operation that does nothing until Start or RunSynchronously is called.
    /// </summary>
    class BackgroundMemoryBlockReader : ISimpleBackgroundMemoryReader
    {
        ReadableMemory _Block;
        /// <summary>
        /// Exposes the same _Block.b_2 bound that RunSynchronously clips reads against.
        /// </summary>
        public long Limit => _Block.b_2;

        public BackgroundMemoryBlockReader(ReadableMemory block) { _Block = block; }

        public IMemoryReadOperation ReadAsync(ulong address, int byteCount, bool useLiveEngine, bool retrieveRegionAnnotations)
        {
            return new ReadOperation(address, byteCount, _Block);
        }

        class ReadOperation : IMemoryReadOperation
        {
            ReadableMemory _Block;
            public ReadOperation(ulong address, int byteCount, ReadableMemory block)
            {
                Address = address;
                RequestedLength = byteCount;
                _Block = block;
            }

            public byte[] Result { get; private set; }
            public ulong Address { get; }

            /// <summary>
            /// No bytes are reported as skipped, and Cancel does nothing, since the whole copy
            /// happens inside Start.
            /// </summary>
            public int SkippedBytes => 0;
            public int RequestedLength { get; }

            public event EventHandler Done;

            public object Tag { get; set; }

            public void Cancel()
            {
            }

            public AnnotatedMemoryRegion[] RegionAnnotations => null;
            public EditableByteState[] ByteStates { get; private set; }

            public void RunSynchronously()
            {
                try
                {
                    // Address is used as an int offset into the block, and the read is cut to end
                    // at b_2: 16 bytes requested at address 90 with b_2 = 100 gives count 10. At
                    // or past b_2 the count is zero or negative, and Result stays null.
                    int count = (int)Math.Min((long)RequestedLength, _Block.b_2 - (long)Address);
                    if (count <= 0)
                        return;

                    byte[] rbuf = new byte[count];
                    bool[] redit = new bool[count];

                    // Fewer bytes than requested may come back; the buffer is shrunk to copied so
                    // Result carries no trailing bytes that were never filled.
                    int copied = _Block.e_2(0, rbuf, redit, (int)Address, count);
                    if (copied < rbuf.Length)
                        Array.Resize(ref rbuf, copied);
                    Result = rbuf;

                    // One state per returned byte: a true flag from the copy marks the byte
                    // editable, and false marks it protected.
                    ByteStates = new EditableByteState[copied];
                    for (int i = 0; i < ByteStates.Length; i++)
                        ByteStates[i] = redit[i] ? EditableByteState.UnmodifiedButEditable : EditableByteState.ProtectedFromGDB;
                }
                catch
                {
                    // Any exception during the copy leaves both Result and ByteStates null instead
                    // of propagating to the caller.
                    ByteStates = null;
                    Result = null;
                }
            }

            /// <summary>
            /// The copy runs on the calling thread, and Done is raised only after Result and
            /// ByteStates are set, so Done handlers can read them directly.
            /// </summary>
            public void Start()
            {
                RunSynchronously();
                Done?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
