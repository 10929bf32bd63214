#region // using directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Media;

#endregion

namespace GalleRio.IntelliSense
{
    /// <summary> One text block for the coloring. If no brush is selected, default is used. </summary>
    [Obfuscation(Exclude = true)]
	public struct ColoredTextBlock
	{
		public readonly string Text;
		public readonly HighlightBrushType Type;

		/// <summary>
		/// Type defaults to None, which gives the block the default brush.
		/// </summary>
		public ColoredTextBlock(string text, HighlightBrushType type = HighlightBrushType.None)
		{ Text = text; Type = type; }
		public override string ToString() { return Text; }
	}

    /// <summary> Text block for colored text formatting. </summary>
    [Obfuscation(Exclude = true)]
	public class ColoredTextBlock2
    {
        /// <summary> Constructs a fully featured block element. </summary>
	    public ColoredTextBlock2(string text, Color background, Color foreground, bool isCode)
	    {
            Text = text;
            Background = background;
            Foreground = foreground;
            IsCode = isCode;
	    }

        /// <summary> Constructs a block element with default colors. </summary>
	    public ColoredTextBlock2(string text)
        {
            Text = text;
        }

        /// <summary> The text. </summary>
        public string Text { get; }
        /// <summary> Background color. </summary>
        public Color Background { get; }
        /// <summary> Foreground color. </summary>
        public Color Foreground { get; }
        /// <summary> Defines whether the block is code. </summary>
        public bool IsCode { get; }
	}

	#region Class: ColoredTextBlockCollection
    /// <summary> A collection of text blocks with coloring. </summary>
    [Obfuscation(Exclude = true)]
    public class ColoredTextBlockCollection
	{
        /// <summary> Creates the collection of text blocks. </summary>
		public ColoredTextBlockCollection(IEnumerable<ColoredTextBlock> blocks) { Blocks = blocks.Where(b => !string.IsNullOrEmpty(b.Text)).ToArray(); }
        /// <summary> Creates the collection of text blocks. </summary>
        public ColoredTextBlockCollection(params ColoredTextBlock[] blocks) { Blocks = blocks.Where(b => !string.IsNullOrEmpty(b.Text)).ToArray(); }
        /// <summary> Creates the collection of text blocks. </summary>
        public ColoredTextBlockCollection(params string[] blocks) { Blocks = blocks.Where(b => b != null).Select(b => new ColoredTextBlock(b)).ToArray(); }

        /// <summary> Highlights char span in colored text. </summary>
        public static ColoredTextBlockCollection HighlightOne(string text, int start, int length, string prefix = null, string suffix = null, HighlightBrushType type = HighlightBrushType.Normal)
        {
            // Out-of-range or empty spans fall back to a single plain block, so callers never hit
            // a Substring exception. For example, text "abc" with start 2 and length 2 exceeds the
            // length and yields "abc" unhighlighted.
            if(text == null || start < 0 || length <= 0 || start + length > text.Length)
                return MakeSimple(prefix + text + suffix);
                
            // Null or empty pieces (prefix, an empty head or tail) are dropped by the constructor
            // filter. "abcdef" with start 2 and length 2 gives "ab", "cd" highlighted, and "ef".
            return new ColoredTextBlockCollection(
                new ColoredTextBlock(prefix),
                new ColoredTextBlock(text.Substring(0, start)),
                new ColoredTextBlock(text.Substring(start, length), type),
                new ColoredTextBlock(text.Substring(start + length)),
                new ColoredTextBlock(suffix));
        }

        /// <summary> Highlights all occurrences of the provided filter (such as tooltip element name matches search string) in colored text. </summary>
        public static ColoredTextBlockCollection HighlightAll(string text, string filter, StringComparison comparison, string prefix = null, string suffix = null, HighlightBrushType type = HighlightBrushType.Normal)
        {
            // An empty filter must be rejected here, since IndexOf of an empty string always
            // matches and the loop below would never advance.
            if(string.IsNullOrEmpty(text) || string.IsNullOrEmpty(filter))
                return MakeSimple(prefix + text + suffix);

            List<ColoredTextBlock> blocks = new List<ColoredTextBlock>();
            if(!string.IsNullOrEmpty(prefix))
                blocks.Add(new ColoredTextBlock(prefix));
            int nextPos = 0;
            for(;;)
            {
                // Matches do not overlap, because the search resumes after the previous match. For
                // "aaaa" with filter "aa", only positions 0 and 2 are highlighted.
                int added = text.IndexOf(filter, nextPos, comparison);
                if(added == -1) break;
                if(added > nextPos)
                    blocks.Add(new ColoredTextBlock(text.Substring(nextPos, added - nextPos)));
                blocks.Add(new ColoredTextBlock(text.Substring(added, filter.Length), type));
                // The highlighted slice takes its length from the filter. Under culture
                // comparisons the matched text may differ in length from the filter, so the
                // offsets assume an ordinal-like equal length.
                nextPos = added + filter.Length;
            }
            if(nextPos < text.Length)
                blocks.Add(new ColoredTextBlock(text.Substring(nextPos)));
            if(!string.IsNullOrEmpty(suffix))
                blocks.Add(new ColoredTextBlock(suffix));
            return new ColoredTextBlockCollection(blocks);
        }

        /// <summary> Creates a foreground-less collection from single string. </summary>
        public static ColoredTextBlockCollection MakeSimple(string text)
        {
            return new ColoredTextBlockCollection(new ColoredTextBlock(text));
        }

        /// <summary> Array of blocks. </summary>
        public readonly ColoredTextBlock[] Blocks;
    }
    #endregion

    #region Structure: SymbolFindFilters
    /// <summary> Which filters to use to find references. Each filter can be null which imply not to use it to find references. </summary>
    [Obfuscation(Exclude = true)]
    public struct SymbolFindFilters
    {
        /// <summary> Optional filter for symbol declarations. </summary>
        public ISimpleTypeBasedFilter Declaration { get; set; }
        /// <summary> Filter for symbol references by writing. </summary>
        public ISimpleTypeBasedFilter Write { get; set; }
        /// <summary> Optional filter for symbol reference by call. </summary>
        public ISimpleTypeBasedFilter Call { get; set; }
        /// <summary> Optional filter for symbol reference by taking its address. </summary>
        public ISimpleTypeBasedFilter AddressOf { get; set; }
        /// <summary> Optional filter for symbol reference by cast. </summary>
        public ISimpleTypeBasedFilter TypeConversion { get; set; }
        /// <summary> Optional filter for symbol instantiation. </summary>
        public ISimpleTypeBasedFilter Instantiation { get; set; }
        /// <summary> Optional filter for references from sizeof operations. </summary>
        public ISimpleTypeBasedFilter Sizeof { get; set; }
        /// <summary> Optional filter for references from other contexts than stated above. </summary>
        public ISimpleTypeBasedFilter Other { get; set; }
        /// <summary> Optional filter for references from macro expansions. </summary>
        public ISimpleTypeBasedFilter Macro { get; set; }
    };
    #endregion


}
