/// <summary>
/// Base for memory-usage report entries. SizeInfo holds a full size and an outline size and formats
/// them in KB, while GlyphEntry pairs a name with a glyph.
/// </summary>
public abstract class MemoryUsageInfo
{
    protected MemoryUsageInfo()
    {
    }

    public class SizeInfo : MemoryUsageInfo
    {
        public int FullSize;
        public int OutlineSize;

        public SizeInfo(int fullSize, int outlineSize)
        {
            FullSize = fullSize;
            OutlineSize = outlineSize;
        }

        /// <summary>
        /// True if either size is positive.
        /// </summary>
        public bool HasContent => FullSize > 0 || OutlineSize > 0;

        public string FullSizeText
        {
            get
            {
                // Integer division truncates, so 1536 gives 1 and formats as 1KB; anything under
                // 1024, including zero or negatives, shows as <1KB.
                if (FullSize >= 1024)
                    return string.Format("{0:F0}KB", FullSize / 1024);
                return "<1KB";
            }
        }

        public string OutlineSizeText
        {
            get
            {
                if (OutlineSize >= 1024)
                    return string.Format("{0:F0}KB", OutlineSize / 1024);
                return "<1KB";
            }
        }

        public override string ToString()
        {
            // Equal sizes are shown once; otherwise both appear, so 2048 and 512 give "2KB full,
            // <1KB outline".
            if (FullSize == OutlineSize)
                return FullSizeText;
            return FullSizeText + " full, " + OutlineSizeText + " outline";
        }
    }

    public class GlyphEntry : MemoryUsageInfo
    {
        public readonly string Name;
        public readonly ZalmeZa.Tools.CommonVectorGlyph Glyph;

        public GlyphEntry(string name, ZalmeZa.Tools.CommonVectorGlyph glyph)
        {
            Glyph = glyph;
            Name = name;
        }
    }
}
