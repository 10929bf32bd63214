using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// The catalog of symbols that have an online documentation page, as the C/C++ service downloads
/// it (CppLanguageServiceObject.DocumentationLocator): the site's base URL, the labels of its link,
/// and sets of symbols, each for the projects of some BSPs and targets. A symbol's page is the
/// catalog's base URL, then its set's base URL, then the symbol's relative URL.
/// </summary>
public class DocumentedSymbolCatalog
{
    public string BaseURL;
    public string ShortLabel;
    public string LongLabel;
    public DocumentedSymbolSet[] Sets;

    /// <summary>
    /// The sets that apply to a project of the given BSP and primary target, in catalog order.
    /// </summary>
    public DocumentedSymbolSet[] GetMatchingSets(ProjectTypeSummary project)
    {
        return (Sets ?? new DocumentedSymbolSet[0]).Where(s => s.Matches(project)).ToArray();
    }

    /// <summary>
    /// A symbol as the catalog keys it: its name and its kind (the SymbolKind value).
    /// </summary>
    public struct SymbolKey : IEquatable<SymbolKey>
    {
        public readonly string Name;
        public readonly int Kind;

        public SymbolKey(string name, int kind)
        {
            Name = name;
            Kind = kind;
        }

        public bool Equals(SymbolKey other) => Kind == other.Kind && string.Equals(Name, other.Name, StringComparison.Ordinal);

        public override bool Equals(object obj) => obj is SymbolKey key && Equals(key);

        public override int GetHashCode() => (Name?.GetHashCode() ?? 0) ^ Kind;
    }

    public class DocumentedSymbol
    {
        public string Name;
        public int Kind;
        public string RelativeURL;
    }

    /// <summary>
    /// The symbols documented for the projects whose BSP is BspID and whose primary target matches
    /// TargetIDRegex (either left empty matches every project).
    /// </summary>
    public class DocumentedSymbolSet
    {
        public string BspID;
        public string TargetIDRegex;
        public string BaseURL;
        public DocumentedSymbol[] Symbols;

        Dictionary<SymbolKey, string> _Index;

        public bool Matches(ProjectTypeSummary project)
        {
            if (!string.IsNullOrEmpty(BspID) && BspID != project.BspID)
                return false;
            if (!string.IsNullOrEmpty(TargetIDRegex) && (project.PrimaryTargetID == null || !Regex.IsMatch(project.PrimaryTargetID, "^(" + TargetIDRegex + ")$")))
                return false;
            return true;
        }

        public bool TryGetValue(SymbolKey key, out string relativeURL)
        {
            var index = _Index;
            if (index == null)
            {
                index = new Dictionary<SymbolKey, string>();
                foreach (var symbol in Symbols ?? new DocumentedSymbol[0])
                    index[new SymbolKey(symbol.Name, symbol.Kind)] = symbol.RelativeURL;
                _Index = index;
            }
            return index.TryGetValue(key, out relativeURL);
        }
    }
}
