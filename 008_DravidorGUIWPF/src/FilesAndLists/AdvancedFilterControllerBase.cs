/*
 * Turns filter text into a matcher that both tests strings and splits a string into plain and
 * highlighted blocks. ParseFilter picks a case-insensitive substring matcher, or a multi-word
 * matcher when the text holds any of ^ $ ; -. In the multi-word matcher, words are separated by
 * semicolons and can be anchored or negated. ApplyFilter is called through the TextFilter setter
 * of the base class and stores the result in ParsedFilter, which ComputeHighlights and derived
 * classes read. Highlighting sorts the start and end edges of every match and merges overlaps into
 * blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using MeldeTia.Text;
using MeldeTia.Tools;
using Dravidor.GUI.WPF.SmartTextEditors;
using Dravidor.GUI.WPF.Basics;

namespace Dravidor.GUI.WPF.FilesAndLists
{
    public abstract class AdvancedFilterControllerBase : SimpleFilterControllerBase
    {
        protected AdvancedFilterControllerBase(IFilterSuggestionManager suggestions) : base(suggestions)
        {
        }

        /// <summary>
        /// Null while the filter text is null or empty; replaced only by ApplyFilter.
        /// </summary>
        protected IAdvancedFilter ParsedFilter { get; private set; }

        public interface IAdvancedFilter
        {
            bool MatchesString(string str);
            ColoredTextBlockCollection TryComputeHighlights(string name, Type typeEnum, int highlightType, string prefix = null);
        }

        /// <summary>
        /// Example: "abc" gives a SingleWordFilter, "abc;-tmp" and "^abc" give a MultiWordFilter,
        /// and "" or null give null, meaning no filtering.
        /// </summary>
        public static IAdvancedFilter ParseFilter(string filter)
        {
            if (string.IsNullOrEmpty(filter))
                return null;
            else if (filter.IndexOfAny(MultiWordFilter.SpecialChars) != -1)
                return new MultiWordFilter(filter);
            else
                return new SingleWordFilter(filter);
        }

        protected override void ApplyFilter()
        {
            ParsedFilter = ParseFilter(TextFilter);
        }

        public ColoredTextBlockCollection ComputeHighlights<Ty>(string name, Ty highlightType) where Ty : Enum
        {
            // Convert.ToInt32 passes the enum value's integer, along with typeof(Ty) for the
            // collection to interpret it. With no filter, or when the filter yields null because
            // nothing matched or a negative word matched, the name comes back as a single
            // unhighlighted block.
            return ParsedFilter?.TryComputeHighlights(name, typeof(Ty), Convert.ToInt32(highlightType), null) ?? ColoredTextBlockCollection.MakeSimple(name);
        }

        protected class SingleWordFilter : IAdvancedFilter
        {
            string _Text;
            public SingleWordFilter(string text)
            {
                _Text = text;
            }
            public bool MatchesString(string str)
            {
                // Null or empty input never matches; the comparison ignores case under the
                // invariant culture.
                return !string.IsNullOrEmpty(str) && str.IndexOf(_Text, StringComparison.InvariantCultureIgnoreCase) != -1;
            }
            public ColoredTextBlockCollection TryComputeHighlights(string name, Type typeEnum, int highlightType, string prefix = null)
            {
                return ColoredTextBlockCollection.HighlightAll(name, _Text, StringComparison.InvariantCultureIgnoreCase, typeEnum, highlightType, prefix);
            }
        }

        protected class MultiWordFilter : IAdvancedFilter
        {
            public const char PrefixChar = '^', SuffixChar = '$', Separator = ';', Negation = '-';

            /// <summary>
            /// Any of these characters in the filter text makes ParseFilter choose this class.
            /// </summary>
            public static readonly char[] SpecialChars = new[] { PrefixChar, SuffixChar, Separator, Negation };
            Word[] _Words;

            /// <summary>
            /// One end of a match range: Delta +1 opens a highlight at Index, -1 closes it. Summing
            /// deltas in index order gives how many matches cover each position.
            /// </summary>
            struct HighlightEdge
            {
                public readonly int Index;
                public readonly int Delta;
                public HighlightEdge(int index, int delta) { Index = index; Delta = delta; }
                public static void AddPair(List<HighlightEdge> lst, int start, int len)
                {
                    lst.Add(new HighlightEdge(start, +1));
                    lst.Add(new HighlightEdge(start + len, -1));
                }

                public override string ToString()
                {
                    return $"[{Index}] = {Delta}";
                }
            }

            /// <summary>
            /// Values are the defaults 0 to 3, so Prefix | Suffix equals Exact; Word.Parse relies
            /// on this to combine a leading ^ with a trailing $.
            /// </summary>
            enum MatchMode
            {
                Substring,
                Prefix,
                Suffix,
                Exact
            }
            struct Word
            {
                public readonly MatchMode Mode;
                public readonly string Text;
                public readonly bool IsNegative;

                const StringComparison Comparison = StringComparison.InvariantCultureIgnoreCase;

                public Word(MatchMode mode, string text, bool isNegative)
                {
                    Mode = mode;
                    Text = text;
                    IsNegative = isNegative;
                }

                /// <summary>
                /// Strips one leading -, then one leading ^, then one trailing $, in that order.
                /// Example: "-^abc$" gives Exact mode, text "abc", negative. "^-abc" gives Prefix
                /// mode with text "-abc", because the negation must come first. A token of only
                /// markers, such as "^$", leaves empty text.
                /// </summary>
                public static Word Parse(string str)
                {
                    bool isNegative = false;
                    MatchMode mode = MatchMode.Substring;
                    int skipStart = 0, skipEnd = 0;
                    if (str.Length > skipStart && str[skipStart] == Negation)
                    {
                        isNegative = true;
                        skipStart++;
                    }
                    if (str.Length > skipStart && str[skipStart] == PrefixChar)
                    {
                        mode |= MatchMode.Prefix;
                        skipStart++;
                    }
                    if (str.Length > skipEnd && str[str.Length - 1 - skipEnd] == SuffixChar)
                    {
                        mode |= MatchMode.Suffix;
                        skipEnd++;
                    }
                    return new Word(mode, str.Substring(skipStart, str.Length - skipStart - skipEnd), isNegative);
                }

                public bool MatchesString(string str)
                {
                    switch (Mode)
                    {
                        case MatchMode.Substring:
                        default:
                            return str.IndexOf(Text, Comparison) != -1;
                        case MatchMode.Prefix:
                            return str.StartsWith(Text, Comparison);
                        case MatchMode.Suffix:
                            return str.EndsWith(Text, Comparison);
                        case MatchMode.Exact:
                            return str.Equals(Text, Comparison);
                    }
                }

                /// <summary>
                /// Appends an edge pair for each match range; negative words are handled by the
                /// caller, not here.
                /// </summary>
                public void ExportMatches(string str, List<HighlightEdge> refs)
                {
                    switch (Mode)
                    {
                        case MatchMode.Substring:
                        default:
                            // The length check prevents an endless loop, since searching for an
                            // empty string finds it at the start position every time.
                            if (Text.Length > 0)
                            {
                                for (int start = 0; ;)
                                {
                                    var pos = str.IndexOf(this.Text, start, Comparison);
                                    if (pos == -1)
                                        break;
                                    HighlightEdge.AddPair(refs, pos, Text.Length);
                                    // Resuming after the match keeps occurrences of one word from
                                    // overlapping, while overlaps between different words are
                                    // merged later. Example: "aa" in "aaaa" gives ranges 0-2 and
                                    // 2-4.
                                    start = pos + Text.Length;
                                }
                            }
                            break;
                        case MatchMode.Prefix:
                            if (str.StartsWith(this.Text, Comparison))
                                HighlightEdge.AddPair(refs, 0, Text.Length);
                            break;
                        case MatchMode.Suffix:
                            if (str.EndsWith(this.Text, Comparison))
                                HighlightEdge.AddPair(refs, str.Length - Text.Length, Text.Length);
                            break;
                        case MatchMode.Exact:
                            if (str.Equals(this.Text, Comparison))
                                HighlightEdge.AddPair(refs, 0, Text.Length);
                            break;
                    }
                }
            }

            public MultiWordFilter(string text)
            {
                // Splitting "abc;;-x" gives "abc", "" and "-x"; the empty token, and any token
                // made only of markers, is dropped.
                _Words = text.Split(Separator).Select(Word.Parse).ArrayWhere(w => w.Text.Length > 0);
            }

            /// <summary>
            /// True only when no negative word matches and at least one positive word does. The
            /// !hasPositives check skips further positive tests once one has matched, but the loop
            /// continues so later negatives can still reject.
            /// </summary>
            public bool MatchesString(string str)
            {
                if (string.IsNullOrEmpty(str))
                    return false;
                bool hasPositives = false;
                foreach (var w in _Words)
                    if (w.IsNegative)
                    {
                        if (w.MatchesString(str))
                            return false;
                    }
                    else if (!hasPositives && w.MatchesString(str))
                        hasPositives = true;
                return hasPositives;
            }
            /// <summary>
            /// Returns null when a negative word matches or no positive word produced a range,
            /// letting the caller fall back to plain text.
            /// </summary>
            public ColoredTextBlockCollection TryComputeHighlights(string text, Type typeEnum, int highlightType, string prefix = null)
            {
                List<HighlightEdge> refs = new List<HighlightEdge>();
                foreach (var w in _Words)
                    if (w.IsNegative)
                    {
                        if (w.MatchesString(text))
                            return null;
                    }
                    else
                        w.ExportMatches(text, refs);
                if (refs.Count == 0)
                    return null;
                // Sorting by Index lets the loop below track how many ranges are open at each
                // position.
                refs.Sort((a, b) => a.Index.CompareTo(b.Index));
                var components = new List<ColoredTextBlock>();

                // The prefix gets its own unhighlighted block ahead of the text and is not counted
                // in edge positions.
                if (!string.IsNullOrEmpty(prefix))
                    components.Add(new ColoredTextBlock(prefix, 0, 0));

                // Example: "abcdef" with words "bc;cd" gives edges 1+1, 2+1, 3-1, 4-1, so the
                // level goes 0,1,2,1,0. Only the first and last edges cross zero, emitting plain
                // "a" and then highlighted "bcd"; the tail "ef" is added after the loop.
                int lastPos = 0, nestingLevel = 0;

                foreach (var edge in refs)//We add a part (normal or highlighted) to the styled parts only when an open-close pair is completed. This way we merge the overlapping regions into one.
                {
                    var newNestingLevel = nestingLevel + edge.Delta;
                    bool anyChange = (newNestingLevel != 0) != (nestingLevel != 0);
                    nestingLevel = newNestingLevel;
                    if (!anyChange)
                        continue;
                    // An edge at or before lastPos would give an empty block, e.g. a match
                    // starting at 0. The level was already updated above, so skipping is enough.
                    if (edge.Index <= lastPos)
                        continue;
                    bool isHighlighted = (newNestingLevel == 0); //New nesting level will be 0 once the closing tag is found
                    components.Add(new ColoredTextBlock(text.Substring(lastPos, edge.Index - lastPos), isHighlighted ? highlightType : 0, 0));
                    lastPos = edge.Index;
                }
                // Adds the unmatched tail; a match running to the end leaves lastPos equal to the
                // length and nothing is added.
                if (lastPos < text.Length)
                    components.Add(new ColoredTextBlock(text.Substring(lastPos), 0, 0));
                return new ColoredTextBlockCollection(typeEnum, components);
            }
        }
    }
}
