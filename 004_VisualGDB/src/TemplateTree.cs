/*
 * Holds quick-edit templates as a tree of named groups and leaves, built from settings items and
 * turned into match nodes for a given outline node. Load adds groups depth-first and then adds
 * checked, labelled items. PruneEmpty removes groups that end up with no branches. GetSubtypeView
 * returns a cached copy that holds only the leaves whose type filter accepts a name subtype. Match
 * walks a tree into TemplateMatch nodes, and each leaf match calls a handler with the outline node
 * and template body when activated.
 */
using MeldeTia.Collections;
using ObroVex.Augmentations;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.SymbolIndexes;
using System;
using System.Collections.Generic;
using System.Linq;

public class TemplateTree : PathNode
{
    private CompactArray<TemplateTree> _FilteredBranches;
    public class TemplateLeaf : SemanticTreeLeafNode
    {
        public AIQuickEditTemplateBody Body;
        /// <summary>
        /// A lazily built bit mask of accepted subtypes; null means it has not been parsed yet, and
        /// -1 sets every bit.
        /// </summary>
        private int? _TypeFilter;
        public TemplateLeaf(string name, AIQuickEditTemplateBody body) : base(name)
        {
            Body = body;
        }

        public bool Accepts(IndexableNameSubtype subtype)
        {
            if (_TypeFilter == null)
            {
                var flags = Body.TypeFilter;
                if (string.IsNullOrEmpty(flags))
                    _TypeFilter = -1;
                else
                {
                    _TypeFilter = 0;
                    // Names are split on ';' and unparsable ones are ignored, so a filter of only
                    // unknown names leaves the mask at 0 and accepts nothing. For example, names
                    // parsing to values 2 and 5 give 4 | 32 = 36, and subtype 5 tests 32 & 36,
                    // which is non-zero.
                    foreach (var f in flags.Split(';'))
                    {
                        var p = EnumNameLookup<IndexableNameSubtype>.Parse(f);
                        if (p != null)
                            _TypeFilter |= 1 << (byte)p.Value;
                    }
                }
            }

            var i = (1 << (byte)subtype);
            return (_TypeFilter & i) != 0;
        }

        public TemplateLeaf Copy()
        {
            // The copy shares Body but starts with an unparsed filter cache.
            return new TemplateLeaf(Name, Body);
        }
    }

    public void PruneEmpty()
    {
        // Branches are copied into an array first, so removals do not alter the sequence being
        // walked.
        foreach (PathSegment b in Branches.ToArray())
        {
            if (b is TemplateTree g)
            {
                // Children are pruned first, so a group that holds only empty groups is removed
                // too.
                g.PruneEmpty();
                if (!g.Branches.Any())
                    RemoveBranch(g.Name, g);
            }
        }
    }


    internal void Load(ItemTree<AIQuickEditTemplateBody>.TreeGroup collection)
    {
        foreach (var c in collection.Groups ?? new ItemTree<AIQuickEditTemplateBody>.TreeGroup[0])
        {
            var subNode = new TemplateTree(c.Name);
            AddBranch(c.Name, subNode);
            subNode.Load(c);
        }
        foreach (var branch in collection.Items ?? new ItemTree<AIQuickEditTemplateBody>.TreeItem[0])
        {
            // Unchecked items and items without a label are not added.
            if (branch.IsChecked && branch.Label != null)
            {
                var refNode = new TemplateLeaf(branch.Label, branch.Body);
                AddBranch(refNode.Name, refNode);
            }
        }
    }

    public void CollectMatches(List<ITreeNode2> results, RootedSemanticOutlineNode node, MatchHandler handler)
    {
        foreach (PathSegment child in Branches)
        {
            if (child is TemplateTree sub)
            {
                var newResults = new List<ITreeNode2>();
                sub.CollectMatches(newResults, node, handler);
                // Groups without any match are left out, and each kept group becomes a
                // TemplateMatch that holds its child matches.
                if (newResults.Any())
                {
                    var newBranch = new TemplateMatch(newResults.ToArray(), sub.Name);
                    results.Add(newBranch);
                }
            }
            else if (child is TemplateLeaf sn)
            {
                // Every leaf yields a match here with no subtype test; filtering happens only in
                // the views returned by GetSubtypeView.
                var newBranch = new TemplateTree.TemplateMatch(sn.Body, node, handler, sn.Name);
                results.Add(newBranch);
            }
        }
    }

    public delegate void MatchHandler(RootedSemanticOutlineNode outline, AIQuickEditTemplateBody body);
    public ITreeNode2[] Match(RootedSemanticOutlineNode node, MatchHandler handler)
    {
        List<ITreeNode2> result = new List<ITreeNode2>();
        CollectMatches(result, node, handler);
        return result.ToArray();
    }

    public TemplateTree(string name) : base(name)
    {
    }

    /// <summary>
    /// Builds a filtered copy with a null name: groups are filtered recursively and kept only when
    /// something remains, and accepted leaves are copied.
    /// </summary>
    public TemplateTree(TemplateTree source, IndexableNameSubtype subtype) : base(null)
    {
        foreach (PathSegment branch in source.Branches)
        {
            if (branch is TemplateTree sub)
            {
                var filtered = new TemplateTree(sub, subtype);
                if (filtered.Branches.Any())
                    AddBranch(sub.Name, filtered);
            }
            else if (branch is TemplateLeaf sn && sn.Accepts(subtype))
                AddBranch(sn.Name, sn.Copy());
        }
    }

    public TemplateTree GetSubtypeView(IndexableNameSubtype fileType)
    {
        if (_FilteredBranches == null)
        {
            // Slots are keyed by the subtype's byte value.
            _FilteredBranches = new CompactArray<TemplateTree>(1024, 4, 3);
        }

        // Each view is built once per subtype and reused, so it reflects the tree as it was on the
        // first request for that subtype.
        var existing = _FilteredBranches.TryGet((byte)fileType);
        if (existing != null)
            return existing;

        var created = new TemplateTree(this, fileType);
        _FilteredBranches.ProvideSlot((byte)fileType) = created;
        return created;
    }

    /// <summary>
    /// A match is either a leaf holding a template body, an outline node and a handler with null
    /// Children, or a group holding only child matches and a title.
    /// </summary>
    public class TemplateMatch : ITreeNode2
    {
        private readonly AIQuickEditTemplateBody body;
        private readonly RootedSemanticOutlineNode SemanticNode;
        private readonly MatchHandler _Handler;
        private readonly ITreeNode2[] _SubMatches;
        public object Tag { get; set; }
        private readonly string _Title;

        public TemplateMatch(AIQuickEditTemplateBody body, RootedSemanticOutlineNode node, MatchHandler handler, string name)
        {
            this.body = body;
            SemanticNode = node;
            _Handler = handler;
            _Title = name;
            _SubMatches = null;
        }

        public TemplateMatch(ITreeNode2[] subMatches, string name)
        {
            _SubMatches = subMatches;
            _Title = name;
        }

        public string Label => _Title;

        public ITreeNode2[] Children => _SubMatches;

        public void Activate()
        {
            // The handler runs only when the template has instructions; otherwise activation does
            // nothing.
            if (body.Instructions != null)
                _Handler(SemanticNode, body);
        }
    }
}
