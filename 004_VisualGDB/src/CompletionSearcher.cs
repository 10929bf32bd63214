/*
 * Filters and ranks the entries of a completion list against typed text. Search walks the entries
 * in the order given by GetOrderedIndices and classifies each with GetMatchType. It applies the
 * underscore, hidden-entry and kind-mask filters and remembers which kept entry has the best match
 * kind. The result carries the kept entries, that selection, whether the text matches uniquely or
 * as a prefix, and the union of kinds seen. SearchWithFallback repeats the search without the kind
 * mask when the mask removed everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VisualGDBExtensibility;
using ZalmeZa.ExtensibilityLinkage.Editors;

public class CompletionSearcher
{
    /// <summary>
    /// Match quality, ordered so a smaller value is a better match. Search compares kinds with &lt;
    /// and &lt;=, so reordering members changes ranking. Best and ExactString share zero, and None
    /// sorts last.
    /// </summary>
    public enum MatchType
    {
        Best = 0,

        ExactString = 0,
        CaseSensitivePrefix,
        CaseInsensitivePrefix,
        CaseSensitiveSubstring,
        CaseInsensitiveSubstring,
        CaseSensitiveScatter,
        CaseInsensitiveScatter,
        None,
    }

    /// <summary>
    /// An entry kept by Search. Index points into Source.Blocks, and an Index of -1 (HasIndex
    /// false) marks the empty selection of a SearchResult.
    /// </summary>
    public struct MatchEntry
    {
        public readonly int Index;
        public readonly MatchType Kind;
        public MatchEntry(int index, MatchType kind) { Index = index; Kind = kind; }
        public bool HasIndex => Index >= 0;
    }

    public readonly CompletionList Source;
    public readonly ILogger Logger;
    /// <summary>
    /// Optional; when set, Describe lets it rewrite each built description.
    /// </summary>
    public readonly CompletionListOptions Observer;

    public CompletionSearcher(CompletionList source, CompletionListOptions observer = null, ILogger logger = null)
    {
        Observer = observer;
        Source = source;
        // Falls back to the shared diagnostics log, so later logging calls need no null check.
        Logger = logger ?? Diagnostics2.Log;
    }

    public CompletionSearcher(CompletionResult result)
        : this(new CompletionList(result.Properties), null, result.Logger)
    {
    }

    public ILimitBase[] Items => Source.Blocks;

    public CompletionDescription Describe(ILimitBase block, TextChangeReason reason = TextChangeReason.Default)
    {
        if (block == null)
            return null;
        // The block builds its own description for the change reason, and the observer may then
        // replace it through the ref parameter.
        var rv = block.BuildDescription(new CompletionContext(reason));
        Observer?.RemapSuggestion(ref rv, block, reason);
        return rv;
    }

    public CompletionDescription DescribeAt(int index, TextChangeReason reason = TextChangeReason.Default)
    {
        return Describe(Source.Blocks.TryGet(index), reason);
    }

    /// <summary>
    /// Joins the lists in argument order, sizing the result once from the summed counts.
    /// </summary>
    static List<T> Concat<T>(params List<T>[] lists)
    {
        int len = 0;
        foreach (var l in lists)
            len += l.Count;
        var rv = new List<T>(len);
        foreach (var l in lists)
            rv.AddRange(l);
        return rv;
    }

    int GetPriority(int id)
    {
        return Source.GetPriority(id);
    }

    bool IsPreferred(int id)
    {
        return (Source.Blocks[id].Flags & CompletionItemFlags.Preferred) != 0;
    }

    bool IsHiddenFromFilter(int id)
    {
        return (Source.Blocks[id].Flags & CompletionItemFlags.HiddenFromFilter) != 0;
    }

    /// <summary>
    /// Underscore rank used when the search text is empty. An entry may supply its own minimum
    /// through IRangeProvider; otherwise its leading underscores are counted, so "__x" ranks 2.
    /// </summary>
    int GetMinimumRank(int id)
    {
        var block = Source.Blocks[id];
        var rangeProvider = block as IRangeProvider;
        int? minimum = rangeProvider?.GetMinimum();
        if (!minimum.HasValue)
            return UnderscorePrefixComparer.CountLeadingUnderscores(block.Text);
        return minimum.Value;
    }

    /// <summary>
    /// Yields each index of Source.Blocks once, in the order Search visits them; entries that fall
    /// in the same group keep their list order.
    /// </summary>
    IEnumerable<int> GetOrderedIndices(bool splitByMarks, bool splitByRank)
    {
        int count = Source.Blocks.Length;

        int maxPriority = Source.MaximumPriority;

        try
        {
            if (splitByMarks && splitByRank)
            {
                // Two runs of buckets: the first half holds preferred entries and the second half
                // the rest, each indexed by distance from the maximum priority.
                var lists = new List<int>[(maxPriority + 1) * 2];

                for (int i = 0; i < lists.Length; i++)
                    lists[i] = new List<int>(count);

                for (int i = 0; i < count; i++)
                {
                    // Higher priority lands in an earlier bucket: with maxPriority 2, a preferred
                    // priority-2 entry goes to bucket 0, and a non-preferred priority-0 entry goes
                    // to bucket 2 + 3 = 5.
                    int priority = maxPriority - GetPriority(i);

                    if (!IsPreferred(i))
                        priority += lists.Length / 2;
                    lists[priority].Add(i);
                }

                return Concat(lists);
            }
            else if (splitByMarks)
            {
                var preferred = new List<int>(count);
                var normal = new List<int>(count);

                for (int i = 0; i < count; i++)
                    if (IsPreferred(i))
                        preferred.Add(i);
                    else
                        normal.Add(i);

                return Concat(preferred, normal);
            }
            else if (splitByRank)
            {
                var lists = new List<int>[maxPriority + 1];

                for (int i = 0; i < lists.Length; i++)
                    lists[i] = new List<int>(count);

                for (int i = 0; i < count; i++)
                {
                    int priority = maxPriority - GetPriority(i);
                    lists[priority].Add(i);
                }
                return Concat(lists);
            }
            else
                return Enumerable.Range(0, count);
        }
        catch (Exception ex)
        {
            // Any exception, such as a priority outside 0 to MaximumPriority leaving the bucket
            // range, falls back to plain list order so the search still runs.
            Logger.LogException(ex, "while trying to pre-sort suggestion list indicies");
            return Enumerable.Range(0, count);
        }
    }

    /// <summary>
    /// ExactOnly drops entries with no match kind instead of keeping them as None. ExcludeMarked
    /// skips HiddenFromFilter entries. The two Split flags choose the visiting order, and FlagMask
    /// restricts which entry kinds are kept.
    /// </summary>
    public struct SearchOptions
    {
        public SearchOptions(bool exactOnly, bool excludeMarked, bool splitByMarks,
                               bool splitByRank, uint flagMask)
        {
            ExactOnly = exactOnly;
            ExcludeMarked = excludeMarked;
            SplitByMarks = splitByMarks;
            SplitByRank = splitByRank;
            FlagMask = flagMask;
        }
        public bool ExactOnly;
        public bool ExcludeMarked;

        public bool SplitByMarks;
        public bool SplitByRank;

        public uint FlagMask;

        /// <summary>
        /// Zero and all bits set both mean no restriction; these are the same two values Search
        /// lets through unfiltered.
        /// </summary>
        public bool HasFlagMask => FlagMask != 0 && FlagMask != uint.MaxValue;

        /// <summary>
        /// With these defaults, non-matching entries are dropped, nothing hidden is excluded, list
        /// order is kept and every kind passes.
        /// </summary>
        public static readonly SearchOptions Default = new SearchOptions(true, false, false, false, uint.MaxValue);
    }

    public struct SearchResult
    {
        public readonly string Text;
        public readonly SearchOptions Options;
        public readonly List<MatchEntry> Items;
        public readonly MatchEntry Selected;
        public readonly bool IsUnique;
        public readonly bool IsPrefixMatch;
        public readonly uint CombinedFlags;
        public int Count => Items?.Count ?? 0;
        public readonly int SelectedIndex;

        public SearchResult(string text, SearchOptions options, List<MatchEntry> items, int selectedIndex,
                         bool isUnique, bool isPrefixMatch, uint combinedFlags)
        {
            Text = text;
            Options = options;
            Items = items;
            IsUnique = isUnique;
            IsPrefixMatch = isPrefixMatch;
            CombinedFlags = combinedFlags;
            // A missing list or an index outside it gives no selection, and IsUnique and
            // IsPrefixMatch are then forced false whatever was passed in.
            if (Items == null || selectedIndex < 0 || selectedIndex >= Items.Count)
            {
                Selected = new MatchEntry(-1, MatchType.None);
                IsUnique = IsPrefixMatch = false;
                SelectedIndex = -1;
            }
            else
            {
                Selected = Items[selectedIndex];
                SelectedIndex = selectedIndex;
            }
        }
    }

    public SearchResult Search(string searchString, SearchOptions options)
    {
        // A null text is searched as empty, and then every visited entry matches as Best.
        if (searchString == null)
            searchString = "";


        // Underscore filtering applies only when the list asks for it and either non-matches are
        // kept or the text is empty. An entry with more leading underscores than the text is then
        // skipped, so "_" hides "__init" but not "_x".
        bool requireExactStart = Source.ComputeMinimallyMatchingExpression && (!options.ExactOnly || searchString == "");
        // Position in rv of the selected entry; it stays -1 when nothing is kept, which gives no
        // selection.
        int bestMatchLength = -1;
        // Union of the kinds of all matching entries, including those the flag mask drops, so
        // SearchWithFallback can tell that the mask emptied the result.
        uint kindFilter = 0;

        int matchingEntries = 0;

        var defaultCategory = Source.DefaultCategory;
        uint defaultKind = (defaultCategory == null) ? 0 : defaultCategory.Kind;

        // With this option set, "get value" is matched as "getvalue", and the result reports the
        // text without spaces.
        if (Source.ExcludeSpacesFromStringMatching && searchString.IndexOf(' ') != -1)
            searchString = searchString.Replace(" ", "");

        try
        {
            using (Logger.BeginOperation("Searching completion set for \"" + searchString + "\""))
            {
                int count = Source.Blocks.Length;
                int searchUnderscoreCount = UnderscorePrefixComparer.CountLeadingUnderscores(searchString);
                var rv = new List<MatchEntry>(count);
                MatchType bestMatch = MatchType.None;
                // A zero first character marks the empty text and makes every entry an exact
                // match.
                char firstCharLower = string.IsNullOrEmpty(searchString) ? '\0' : char.ToLower(searchString[0]);

                foreach (var i in GetOrderedIndices(options.SplitByMarks, options.SplitByRank))
                {
                    if (options.ExcludeMarked && IsHiddenFromFilter(i))
                        continue;

                    MatchType matchType;

                    if (firstCharLower == '\0')
                    {
                        matchType = MatchType.Best;
                        if (requireExactStart && GetMinimumRank(i) > searchUnderscoreCount)
                            continue;
                    }
                    else
                    {
                        string input = Source.Blocks[i].Text;

                        if (requireExactStart && UnderscorePrefixComparer.CountLeadingUnderscores(input) > searchUnderscoreCount)
                            continue;

                        var probe = GetMatchType(input, searchString, firstCharLower);
                        // In exact-only mode a non-matching entry is dropped; otherwise it is kept
                        // with kind None.
                        if (options.ExactOnly && probe == MatchType.None)
                            probe = null;

                        if (!probe.HasValue)
                            continue;

                        matchType = probe.Value;
                    }

                    // Counts exact and prefix matches before the kind mask is applied; exactly one
                    // makes the result unique.
                    if (matchType <= MatchType.CaseInsensitivePrefix)
                        matchingEntries++;

                    // An entry without its own kind takes the default category's kind, or zero
                    // when there is no default category.
                    uint entryKind = Source.GetKind(i);
                    if (entryKind == 0)
                        entryKind = defaultKind;
                    kindFilter |= entryKind;

                    // Zero or all bits set means no kind restriction; otherwise the entry's kind
                    // must share a bit with the mask.
                    if (options.FlagMask == 0 || options.FlagMask == uint.MaxValue || ((options.FlagMask & entryKind) != 0))
                    {

                        // Only a strictly better kind replaces the selection, so among equal kinds
                        // the earliest entry in visiting order stays selected.
                        if (matchType < bestMatch)
                        {
                            bestMatch = matchType;
                            bestMatchLength = rv.Count;
                        }

                        rv.Add(new MatchEntry(i, matchType));
                    }
                }

                Logger.Log($"Found {rv.Count} items matching {searchString} out of {count}, main index = {bestMatchLength}", Constants.Info);
                // A prefix match needs a non-empty text and a best kind of at most
                // CaseInsensitivePrefix. A selection of -1 makes the constructor clear both flags.
                return new SearchResult(searchString, options, rv, bestMatchLength, matchingEntries == 1, (searchString != "" && bestMatch <= MatchType.CaseInsensitivePrefix), kindFilter);
            }
        }
        catch (Exception ex)
        {
            Logger.LogException(ex, "while trying to search within a completion list");
            // After a failure, every entry is returned unfiltered as None, with no selection and
            // no kinds.
            return new SearchResult(searchString, options, Enumerable.Range(0, Source.Blocks.Length).Select(i => new MatchEntry(i, MatchType.None)).ToList(), -1, false, false, 0);
        }
    }

    /// <summary>
    /// Returns null for an empty entry text and Best for an empty search text. Otherwise it returns
    /// the best of exact, prefix, substring or scattered match, preferring case-sensitive.
    /// firstCharLower must be the lowercased first search character and is used only for scatter
    /// matching.
    /// </summary>
    public static MatchType? GetMatchType(string input, string searchString, char firstCharLower)
    {
        MatchType matchType = MatchType.None;
        if (string.IsNullOrEmpty(input))
            return null;

        if (string.IsNullOrEmpty(searchString))
            return MatchType.Best;

        // A single character is first searched with its case as typed, and an occurrence anywhere
        // wins over the other case at the start. So "a" against "Alpha" finds index 4 and gives
        // CaseSensitiveSubstring.
        if (searchString.Length == 1)
        {
            int substringIndex = input.IndexOf(searchString[0]);
            if (substringIndex != -1)
                matchType = (substringIndex == 0) ? MatchType.CaseSensitivePrefix : MatchType.CaseSensitiveSubstring;
            else if (char.IsLetter(searchString[0]))
            {
                // Only letters have another case to try; a digit or symbol that is not found gives
                // None.
                char invertedCase = char.IsLower(searchString[0]) ? char.ToUpper(searchString[0]) : char.ToLower(searchString[0]);
                int invertedPos = input.IndexOf(invertedCase);
                if (invertedPos != -1)
                    matchType = (invertedPos == 0) ? MatchType.CaseInsensitivePrefix : MatchType.CaseInsensitiveSubstring;
                else
                    matchType = MatchType.None;
            }
            else
                matchType = MatchType.None;
        }
        else
        {
            // Longer texts are found ignoring case first, then checked again with case. A
            // case-sensitive occurrence decides between prefix and substring; otherwise the
            // case-insensitive position decides.
            int substringIndex = input.IndexOf(searchString, StringComparison.InvariantCultureIgnoreCase);
            if (substringIndex != -1)
            {
                int sensitiveSubstringIndex = input.IndexOf(searchString, StringComparison.InvariantCulture);
                if (sensitiveSubstringIndex != -1)
                    matchType = (sensitiveSubstringIndex == 0) ? MatchType.CaseSensitivePrefix : MatchType.CaseSensitiveSubstring;
                else
                    matchType = (substringIndex == 0) ? MatchType.CaseInsensitivePrefix : MatchType.CaseInsensitiveSubstring;
            }
            else if (char.ToLower(input[0]) == firstCharLower)
            {
                // Scatter match: the first characters must agree ignoring case, and each later
                // search character must appear, in order, after the previous one. For example,
                // "gv" against "GetValue" finds 'v' at 3.
                bool caseInsensitiveSubword = true;
                int pos = 0;
                for (int si = 1; si < searchString.Length; si++)
                {
                    pos = input.IndexOf(new string(searchString[si], 1), pos + 1, StringComparison.InvariantCultureIgnoreCase);
                    if (pos == -1)
                    {
                        caseInsensitiveSubword = false;
                        break;
                    }

                }
                if (caseInsensitiveSubword)
                {
                    bool caseSensitiveSubword = false;
                    // The case-sensitive pass needs an exact first character. So "gv" and "Gv"
                    // against "GetValue" are CaseInsensitiveScatter, while "GV" is
                    // CaseSensitiveScatter.
                    if (searchString[0] == input[0])
                    {
                        caseSensitiveSubword = true;
                        pos = 0;
                        for (int si = 1; si < searchString.Length; si++)
                        {
                            pos = input.IndexOf(searchString[si], pos + 1);
                            if (pos == -1)
                            {
                                caseSensitiveSubword = false;
                                break;
                            }
                        }
                    }
                    matchType = caseSensitiveSubword ? MatchType.CaseSensitiveScatter : MatchType.CaseInsensitiveScatter;
                }
                else
                    matchType = MatchType.None;
            }
            else
                matchType = MatchType.None;
        }

        //Promote CaseSensitivePrefix matches covering the whole input to the same level as exact matches
        if (matchType == MatchType.CaseSensitivePrefix && input.Length == searchString.Length)
            matchType = MatchType.Best;

        return matchType;
    }

    /// <summary>
    /// Retries without the kind mask when the masked search kept nothing but some entry matched, so
    /// matches of other kinds still appear.
    /// </summary>
    public SearchResult SearchWithFallback(string searchString, SearchOptions options)
    {
        var rv = Search(searchString, options);
        // There is no retry when the mask already lets everything through, or when no matching
        // entry had a non-zero kind.
        if (rv.Items.IsNullOrEmpty() && rv.Options.HasFlagMask && rv.CombinedFlags != 0)
        {
            options.FlagMask = 0;
            rv = Search(searchString, options);
        }

        return rv;
    }
}
