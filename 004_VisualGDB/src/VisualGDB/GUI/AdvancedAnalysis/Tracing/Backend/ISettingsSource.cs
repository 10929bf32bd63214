/*
 * Turns a value's data layout into the set of views that can format it. FindView rebuilds a view
 * from the ID it reported, in the form kind:size or "string". Every view keeps a reference to this
 * source, so InterchangeableViews can ask GetViews for the other views of the same layout. Each
 * FormatValue returns null when the data is invalid or too short, instead of throwing.
 */
using System;
using System.Linq;
using System.Text;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend
{
    /// <summary>
    /// The views that traced values are shown in: those offered for a value's layout, and the one
    /// a stored trace schema names by its ID when the schema is read back.
    /// </summary>
    public class ISettingsSource
    {
        /// <summary>
        /// A fixed-size value gets hex, unsigned and (up to 8 bytes) signed views; a zero-terminated
        /// string a string view; a value with no data of its own none.
        /// </summary>
        public ITracedDataValueView[] GetViews(DataLayout layout)
        {
            if (layout is DataLayout.FixedSizeLayout fixedSize)
            {
                // Sizes 1 to 8 give unsigned, signed and hex views, in that order. Any other fixed
                // size, including zero, gets only the hex view.
                if (fixedSize.Size > 0 && fixedSize.Size <= 8)
                    return new ITracedDataValueView[] { new IntegerView(this, fixedSize.Size, false), new IntegerView(this, fixedSize.Size, true), new HexView(this, fixedSize.Size) };
                return new ITracedDataValueView[] { new HexView(this, fixedSize.Size) };
            }
            if (layout is DataLayout.NullTerminatedLayout)
                return new ITracedDataValueView[] { new StringView(this) };
            // Any other layout, including null, gives no views.
            return new ITracedDataValueView[0];
        }

        /// <summary>
        /// The view with the given ID ("uint:4", "int:2", "hex:16", "string"); null for an unknown ID.
        /// </summary>
        public ITracedDataValueView FindView(string id)
        {
            // A null ID comes from a schema node with no stored view, and yields no view.
            if (id == null)
                return null;
            if (id == StringView.ViewID)
                return new StringView(this);
            int colon = id.IndexOf(':');
            // For example, "int:2" splits at index 3 into kind "int" and size 2. "hex:x" fails the
            // number parse and returns null.
            if (colon < 0 || !int.TryParse(id.Substring(colon + 1), out int size))
                return null;
            switch (id.Substring(0, colon))
            {
                case "uint":
                    return new IntegerView(this, size, false);
                case "int":
                    return new IntegerView(this, size, true);
                case "hex":
                    return new HexView(this, size);
                default:
                    return null;
            }
        }

        abstract class ViewBase : ITracedDataValueView
        {
            protected readonly ISettingsSource Source;
            protected ViewBase(ISettingsSource source) => Source = source;

            public abstract string ID { get; }
            public abstract string UserFriendlyName { get; }
            public abstract string FormatValue(TracedData data, int eventNumber, IMemoryReader annotator);
            protected abstract DataLayout Layout { get; }

            /// <summary>
            /// A 4-byte signed view lists "uint:4" and "hex:4". A string view lists nothing,
            /// because its layout offers only itself.
            /// </summary>
            public ITracedDataValueView[] InterchangeableViews => Source.GetViews(Layout).Where(v => v.ID != ID).ToArray();

            public override string ToString() => UserFriendlyName;
        }

        class IntegerView : ViewBase
        {
            readonly int _Size;
            readonly bool _Signed;

            public IntegerView(ISettingsSource source, int size, bool signed) : base(source)
            {
                _Size = size;
                _Signed = signed;
            }

            public override string ID => (_Signed ? "int:" : "uint:") + _Size;
            public override string UserFriendlyName => _Signed ? "Signed decimal" : "Unsigned decimal";
            protected override DataLayout Layout => new DataLayout.FixedSizeLayout(_Size);

            /// <summary>
            /// Little-endian; a signed value is sign-extended from its top byte.
            /// </summary>
            public override string FormatValue(TracedData data, int eventNumber, IMemoryReader annotator)
            {
                // The view needs at least _Size bytes from Offset. An invalid or shorter value
                // formats as null.
                if (!data.IsValid || data.Length < _Size)
                    return null;
                ulong value = 0;
                for (int i = _Size - 1; i >= 0; i--)
                    value = (value << 8) | data.Data[data.Offset + i];
                if (!_Signed)
                    return value.ToString();
                int unused = 64 - 8 * _Size;
                // Shifting the value up to the top of 64 bits and back, as a signed long, copies
                // its sign bit. For size 2, 0xFFFE is shifted by 48 and back, giving -2. For size
                // 8 the shift is zero.
                return (((long)(value << unused)) >> unused).ToString();
            }
        }

        class HexView : ViewBase
        {
            readonly int _Size;

            public HexView(ISettingsSource source, int size) : base(source) => _Size = size;

            public override string ID => "hex:" + _Size;
            public override string UserFriendlyName => "Hex bytes";
            protected override DataLayout Layout => new DataLayout.FixedSizeLayout(_Size);

            public override string FormatValue(TracedData data, int eventNumber, IMemoryReader annotator)
            {
                if (!data.IsValid || data.Length < _Size)
                    return null;
                // BitConverter separates bytes with '-', which is turned into spaces: "0A-FF"
                // becomes "0A FF".
                return BitConverter.ToString(data.Data, data.Offset, _Size).Replace('-', ' ');
            }
        }

        class StringView : ViewBase
        {
            public const string ViewID = "string";

            public StringView(ISettingsSource source) : base(source)
            {
            }

            public override string ID => ViewID;
            public override string UserFriendlyName => "String";
            protected override DataLayout Layout => new DataLayout.NullTerminatedLayout();

            /// <summary>
            /// The bytes up to the terminating zero, quoted.
            /// </summary>
            public override string FormatValue(TracedData data, int eventNumber, IMemoryReader annotator)
            {
                if (!data.IsValid)
                    return null;
                int end = data.Offset;
                // The scan stops at a zero byte or at the end of the whole buffer, not at
                // data.Length. A string with no terminator runs to the buffer's end.
                while (end < data.Data.Length && data.Data[end] != 0)
                    end++;
                // The zero byte itself is not included. The bytes are decoded as UTF-8 and wrapped
                // in double quotes.
                return "\"" + Encoding.UTF8.GetString(data.Data, data.Offset, end - data.Offset) + "\"";
            }
        }
    }
}
