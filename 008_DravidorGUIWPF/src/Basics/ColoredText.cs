/*
 * Text split into segments, each tagged with an integer highlight type and style whose meaning
 * comes from the enum types recorded on the collection. The factory methods cut a string around
 * one given range or around every match of a filter. Matched parts get the highlight value and
 * unmatched parts get zero, while the prefix and suffix become plain segments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MeldeTia.Text
{
    [Obfuscation(Exclude = true)]
    public struct ColoredTextBlock
    {
        public readonly string Text;
        public readonly int Type;
        public readonly int Style;

        /// <summary>
        /// Zero is the default for both type and style, matching NoHighlight and NoStyle.
        /// </summary>
        public ColoredTextBlock(string text, int type = ColoredTextBlockCollection.NoHighlight, int style = ColoredTextBlockCollection.NoStyle)
        {
            Text = text;
            Type = type;
            Style = style;
        }

        public override string ToString() => this.Text;
    }

    [Obfuscation(Exclude = true)]
    public class ColoredTextBlockCollection
    {
        public readonly ColoredTextBlock[] Blocks;
        public readonly Type TypeEnum;
        /// <summary>
        /// The enum that the blocks' Style values belong to; null gives every block the
        /// presenter's own font style.
        /// </summary>
        public Type StyleEnum { get; set; }

        public const int NoHighlight = 0;
        public const int NoStyle = 0;

        public ColoredTextBlockCollection(Type typeEnum, IEnumerable<ColoredTextBlock> blocks)
        {
            TypeEnum = typeEnum;
            // Null and empty texts are dropped here and in the params-block constructor, so
            // factories can pass null prefixes or empty pieces freely, and a collection may end up
            // with no blocks.
            Blocks = blocks.Where(b => !string.IsNullOrEmpty(b.Text)).ToArray();
        }

        public ColoredTextBlockCollection(Type typeEnum, params ColoredTextBlock[] blocks)
        {
            TypeEnum = typeEnum;
            Blocks = blocks.Where(b => !string.IsNullOrEmpty(b.Text)).ToArray();
        }

        public ColoredTextBlockCollection(Type typeEnum, params string[] blocks)
        {
            TypeEnum = typeEnum;
            // Unlike the block constructors, this one drops only null strings, so empty strings
            // stay as blocks.
            Blocks = blocks.Where(b => b != null).Select(b => new ColoredTextBlock(b)).ToArray();
        }

        public static ColoredTextBlockCollection HighlightOne(string text, int start, int length, Type typeEnum, int highlightType, string prefix = null, string suffix = null)
        {
            // An invalid range falls back to one plain block with no type enum. A valid one, such
            // as "abcdef" with start 2 and length 3, gives "ab", a highlighted "cde", then "f".
            if (text == null || start < 0 || length <= 0 || start + length > text.Length)
                return MakeSimple(prefix + text + suffix);
            return new ColoredTextBlockCollection(typeEnum,
                new ColoredTextBlock(prefix),
                new ColoredTextBlock(text.Substring(0, start)),
                new ColoredTextBlock(text.Substring(start, length), highlightType),
                new ColoredTextBlock(text.Substring(start + length)),
                new ColoredTextBlock(suffix));
        }

        public static ColoredTextBlockCollection HighlightAll(string text, string filter, StringComparison comparison, Type typeEnum, int highlightType, string prefix = null, string suffix = null)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(filter))
                return MakeSimple(prefix + text + suffix);
            var blocks = new List<ColoredTextBlock>();
            if (!string.IsNullOrEmpty(prefix))
                blocks.Add(new ColoredTextBlock(prefix));

            int pos = 0;
            while (true)
            {
                int idx = text.IndexOf(filter, pos, comparison);
                if (idx == -1)
                    break;
                if (idx > pos)
                    blocks.Add(new ColoredTextBlock(text.Substring(pos, idx - pos)));
                blocks.Add(new ColoredTextBlock(text.Substring(idx, filter.Length), highlightType));
                // The search resumes after each match, so matches never overlap: "aaa" with the
                // filter "aa" gives a highlighted "aa" and then a plain "a".
                pos = idx + filter.Length;
            }
            if (pos < text.Length)
                blocks.Add(new ColoredTextBlock(text.Substring(pos)));
            if (!string.IsNullOrEmpty(suffix))
                blocks.Add(new ColoredTextBlock(suffix));

            return new ColoredTextBlockCollection(typeEnum, blocks);
        }

        public static ColoredTextBlockCollection HighlightAll<Ty>(string text, string filter, StringComparison comparison, Ty highlightType, string prefix = null, string suffix = null) where Ty : Enum
        {
            // Uses the enum's type as the type enum and its numeric value as the highlight type.
            return HighlightAll(text, filter, comparison, typeof(Ty), Convert.ToInt32(highlightType), prefix, suffix);
        }

        public static ColoredTextBlockCollection MakeSimple(string text)
        {
            // Empty or null text therefore yields a collection with no blocks.
            return new ColoredTextBlockCollection(null, new ColoredTextBlock(text));
        }

        public ColoredTextBlockCollection WithExtraBlocks(params ColoredTextBlock[] extraBlocks)
        {
            // Keeps this collection's type enum; the constructor drops any empty extra blocks.
            return new ColoredTextBlockCollection(this.TypeEnum, this.Blocks.Concat(extraBlocks).ToArray());
        }
    }
}
