/*
 * Builds a tree of nested scopes for one source file from its entity data, then flattens that tree
 * into labelled groups of entries for navigation. Create decodes the bytes into a Document2 and
 * translates ranges against the SourceText. The constructor sorts the entities by offset and feeds
 * each run that shares a start offset to ScopeTreeBuilder, which nests scopes using a stack of
 * open scopes. FindScope walks from RootScopes down to the innermost scope holding an offset.
 * CreateIndex hands the finished tree to ScopeIndexBuilder, which walks it once and sorts grouped
 * kinds into groups keyed by parent scope, related member, enclosing name, or one global group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MeldeTia.Tools;
using ZalmeZa.Parsing.SemanticOutline;
using EntityEntry = Document2.EntityEntry;
using EntityRange = Document2.EntityIndex.EntityRange;
using EntityDeclaration = Document2.EntityDeclaration;
using MemberDetails = Document2.EntityDetails.MemberDetails;
using MemberRelation = Document2.EntityDetails.MemberDetails.MemberRelation;

public class NavigationInfo
{
    public const DependencyFlags DefaultFlags = DependencyFlags.h | DependencyFlags.o;
    /// <summary>
    /// Top-level scopes in ascending start-offset order, as ScopeTreeBuilder added them; everything
    /// else hangs off their Children.
    /// </summary>
    public readonly ScopeDeclaration[] RootScopes;
    private readonly Document2 _Document;

    /// <summary>
    /// Returns the innermost scope containing offset, or null when no root contains it. Only the
    /// first matching root, and then at each level the first matching child, is followed, so
    /// overlapping siblings resolve to the earlier one. skipHidden filters children only, never
    /// roots.
    /// </summary>
    public ScopeDeclaration FindScope(int offset, bool skipHidden)
    {
        foreach (var scope in RootScopes)
        {
            if (scope.Entity.Range.Contains(offset))
                return scope.FindInnerScope(offset, skipHidden);
        }
        return null;
    }

    public ISemanticOutlineParser OutlineParser => null;

    public string SourceName => null;

    public int CurrentPosition { get; private set; }

    /// <summary>
    /// Tests the same two non-null preconditions the constructor enforces, so callers can check
    /// before constructing; a null document gives false.
    /// </summary>
    public static bool HasRequiredBlocks(Document2 document)
    {
        return document?.t != null && document?.d1 != null;
    }

    public static NavigationInfo Create(DependencyReader reader, string path, SourceText source, bool translateAll = false)
    {
        return Create(reader.GetEntityData(path), source, translateAll);
    }

    /// <summary>
    /// The navigation data of a file from its entity export (DependencyReader.GetEntityData).
    /// </summary>
    public static NavigationInfo Create(byte[] entityData, SourceText source, bool translateAll = false)
    {
        var document = Document2.y(entityData);
        Segment2[] segments;
        // translateAll is forwarded unchanged; the segments produced by the translation are not
        // kept.
        var entities = RangeTranslation.TranslateRanges(document, source, null, out segments, false, translateAll);
        return new NavigationInfo(document, entities);
    }

    public NavigationInfo(Document2 document, Entity[] entities)
    {
        if (document == null)
            throw new Exception("Missing advanced RDB info");
        if (document.t == null)
            throw new Exception("Missing entity range block");
        if (document.d1 == null)
            throw new Exception("Missing syntax tree block");

        _Document = document;
        List<Entity> sorted = new List<Entity>();
        // With no entities given, one Entity is made per range of document.t.Ranges without any
        // translation; otherwise the given array is copied into a new list, so sorting leaves the
        // caller's array untouched.
        if (entities == null)
        {
            foreach (EntityRange range in document.t.Ranges)
                sorted.Add(new Entity(document, range));
        }
        else
            sorted = new List<Entity>(entities);

        // Sorts by start offset, ties by end offset, both ascending: [10,50] and [10,20] become
        // [10,20], [10,50]. The stack-based builder needs every outer scope to arrive before the
        // scopes inside it.
        sorted.Sort((x, y) => x.Range.StartOffset != y.Range.StartOffset ? x.Range.StartOffset.CompareTo(y.Range.StartOffset) : x.Range.EndOffset.CompareTo(y.Range.EndOffset));

        var builder = new ScopeTreeBuilder(document);
        int groupStart = 0;
        // Splits the sorted list into runs of equal start offset. Starts 0,0,5,9 give AddGroup
        // calls (0,2), (2,1) and (3,1), the last one issued after the loop.
        for (int i = 1; i < sorted.Count; i++)
        {
            if (sorted[i].Range.StartOffset != sorted[groupStart].Range.StartOffset)
            {
                builder.AddGroup(sorted, groupStart, i - groupStart);
                groupStart = i;
            }
        }

        // With an empty list groupStart is 0 and not below Count, so nothing is added and
        // RootScopes ends up empty.
        if (groupStart < sorted.Count)
            builder.AddGroup(sorted, groupStart, sorted.Count - groupStart);

        RootScopes = builder.Roots.ToArray();
    }

    public NavigationNode CreateIndex(SourceText source)
    {
        // A fresh builder is made on each call, and all its work happens in its constructor.
        return new NavigationNode.ScopeIndexBuilder(this, source).Build();
    }

    public void SetPosition(int position)
    {
        CurrentPosition = position;
    }

    /// <summary>
    /// One node of the scope tree, wrapping one Entity with a parent link, a depth and children
    /// that ScopeTreeBuilder fills in.
    /// </summary>
    public class ScopeDeclaration
    {
        public readonly Localizer QualifiedName;
        public readonly Entity Entity;
        public readonly int Depth;
        public readonly ScopeDeclaration Parent;

        /// <summary>
        /// The range Address serves both as flag bits here and as the lookup id passed to the
        /// document and to the group maps in ScopeIndexBuilder.
        /// </summary>
        public uint RawFlags => Entity.Range.Address;

        /// <summary>
        /// Only the top two bits of RawFlags are kept and cast to EntityAccess.
        /// </summary>
        public EntityAccess AccessLevel => (EntityAccess)(RawFlags & 0xC0000000u);

        public SymbolKind EntityKind => Entity.Kind;

        public int StartOffset => Entity.Range.StartOffset;

        public int EndOffset => Entity.Range.EndOffset;

        public bool IsDeclared => Entity.Range.Has(Document2.EntityIndex.RangeFlags.Declaration);

        /// <summary>
        /// True only for declared ranges whose kind is none of b1, d1 or g and whose numeric value
        /// is neither 9 nor 10.
        /// </summary>
        public bool NeedsSemicolon
        {
            get
            {
                if (!IsDeclared)
                    return false;

                switch (EntityKind)
                {
                    case SymbolKind.b1:
                    case SymbolKind.d1:
                    case SymbolKind.g:
                        return false;
                }

                int kind = (int)EntityKind;
                return kind != 9 && kind != 10;
            }
        }

        public readonly List<ScopeDeclaration> Children = new List<ScopeDeclaration>();

        public ScopeDeclaration(Entity entity, ScopeDeclaration parent)
        {
            Entity = entity;
            QualifiedName = Localizer.t(entity.Entry.k);
            Parent = parent;
            // Roots get depth 0 (1 + -1) and each child one more than its parent, so a root's
            // child has depth 1.
            Depth = 1 + (parent != null ? parent.Depth : -1);
        }

        /// <summary>
        /// False only when RawFlags equals exactly 0x7FFFFFFF.
        /// </summary>
        public bool HasValidOffset => RawFlags != 0x7FFFFFFFu;

        /// <summary>
        /// Lambda ranges always format as "(lambda)" and a name without segments gives null. With
        /// hideScopePrefix, leading segments shared with commonScopePrefix, or else with the
        /// parent's qualified name, are dropped before formatting.
        /// </summary>
        public string FormatName(MemberFlags flags = MemberFlags.f, bool hideScopePrefix = false, bool addKeywordPrefix = false, string commonScopePrefix = null)
        {
            if (Entity.Range.Has(Document2.EntityIndex.RangeFlags.Lambda))
                return "(lambda)";

            if (QualifiedName?.Segments == null)
                return null;

            if (hideScopePrefix)
                flags &= ~MemberFlags.OmitScope;

            if (hideScopePrefix)
            {
                int commonPrefixSize = 0;
                if (commonScopePrefix != null)
                {
                    // Counts matching leading components and stops at the first mismatch or the
                    // shorter length. With prefix "A::B" and segments A, B, C the count is 2,
                    // leaving only C.
                    string[] prefixComponents = commonScopePrefix.Split(new[] { "::" }, StringSplitOptions.None);
                    for (commonPrefixSize = 0; commonPrefixSize < Math.Min(prefixComponents.Length, QualifiedName.Segments.Length); commonPrefixSize++)
                        if (prefixComponents[commonPrefixSize] != QualifiedName.Segments[commonPrefixSize].Name)
                            break;
                }
                else if (Parent?.QualifiedName != null)
                {
                    for (commonPrefixSize = 0; commonPrefixSize < Math.Min(Parent.QualifiedName.Segments.Length, QualifiedName.Segments.Length); commonPrefixSize++)
                        if (Parent.QualifiedName.Segments[commonPrefixSize].Name != QualifiedName.Segments[commonPrefixSize].Name)
                            break;
                }

                // When every segment matches, nothing remains and the full name below is used
                // instead. The shortened name is returned directly, without the keyword prefix or
                // trailing semicolon added below.
                if (commonPrefixSize > 0)
                {
                    var remainingPrefix = new Localizer.Segment[QualifiedName.Segments.Length - commonPrefixSize];
                    if (remainingPrefix.Length > 0)
                    {
                        for (int i = 0; i < remainingPrefix.Length; i++)
                            remainingPrefix[i] = QualifiedName.Segments[commonPrefixSize + i];

                        return new Localizer(remainingPrefix, QualifiedName.ReturnType, QualifiedName.Parameters).q(flags);
                    }
                }
            }

            var rv = QualifiedName.q(flags);
            if (addKeywordPrefix)
                rv = (QualifiedName.Segments.LastOrDefault().Keyword ?? SymbolKindExtensions.GetKeywordPrefix(EntityKind)) + rv;

            if (NeedsSemicolon)
                rv += ";";

            return rv;
        }

        public override string ToString()
        {
            return FormatName();
        }

        /// <summary>
        /// Descends recursively and returns this when no visible child contains offset. A skipped
        /// hidden child hides its whole subtree as well.
        /// </summary>
        public ScopeDeclaration FindInnerScope(int offset, bool skipHidden)
        {
            foreach (var child in Children)
            {
                if (skipHidden && child.AccessLevel == EntityAccess.Hidden)
                    continue;

                if (child.Entity.Range.Contains(offset))
                    return child.FindInnerScope(offset, skipHidden);
            }

            return this;
        }
    }

    /// <summary>
    /// Nests entities that arrive in ascending start order, keeping a stack of still-open scopes
    /// whose top is the innermost scope not yet ended at the current offset.
    /// </summary>
    private class ScopeTreeBuilder
    {
        private readonly Document2 _Document;
        private readonly Stack<ScopeDeclaration> _Stack = new Stack<ScopeDeclaration>();
        public readonly List<ScopeDeclaration> Roots = new List<ScopeDeclaration>();

        public ScopeTreeBuilder(Document2 document)
        {
            _Document = document;
        }

        private ScopeDeclaration Top => _Stack.Count > 0 ? _Stack.Peek() : null;

        /// <summary>
        /// Pops every scope whose EndOffset is at or below offset, so an entity starting exactly at
        /// a scope's end is not nested in it: a top of [0,100) is popped at offset 100.
        /// </summary>
        private void PopClosedScopes(int offset)
        {
            while (_Stack.Count > 0)
            {
                if (offset < _Stack.Peek().EndOffset)
                    break;
                _Stack.Pop();
            }
        }

        /// <summary>
        /// After closed scopes are popped, the top becomes the parent, and the new scope is pushed
        /// so that later entities inside its range nest under it.
        /// </summary>
        public void AddEntity(Entity entity)
        {
            PopClosedScopes(entity.Range.StartOffset);
            var scope = new ScopeDeclaration(entity, Top);
            if (_Stack.Count > 0)
                _Stack.Peek().Children.Add(scope);
            else
                Roots.Add(scope);
            _Stack.Push(scope);
        }

        private static IEnumerable<T> EnumerateSegment<T>(List<T> source, int start, int length)
        {
            for (int i = 0; i < length; i++)
                yield return source[start + i];
        }

        private static IEnumerable<ScopeDeclaration> EnumerateAncestors(ScopeDeclaration scope)
        {
            for (var current = scope; current != null; current = current.Parent)
                yield return current;
        }

        /// <summary>
        /// Handles entities sharing one start offset. Candidates without a name or with a zero
        /// Location.b are dropped, and of those sharing a formatted name only the shortest
        /// survives. The rest are keyed by address; ToDictionary throws if two survivors share one.
        /// </summary>
        public void AddGroup(List<Entity> entities, int start, int length)
        {
            if (length == 1)
            {
                AddEntity(entities[start]);
                return;
            }

            Dictionary<uint, ScopeCandidate> candidates = EnumerateSegment(entities, start, length)
                .Select(CreateCandidate)
                .Where(c => c.Name != null && (uint)c.Location.b != 0u)
                .GroupBy(c => c.Name.q(MemberFlags.d | MemberFlags.i))
                .Select(SelectShortestName)
                .ToDictionary(c => c.Record.Address);

            // A group that filters down to nothing adds no scopes and leaves the stack as it was.
            if (candidates.Count == 0)
                return;

            if (candidates.Count == 1)
            {
                AddEntity(candidates.First().Value.Entity);
                return;
            }

            // A snapshot is iterated because related candidates are removed from the dictionary
            // inside the loop. Each related address still present becomes a Dependent of the
            // current candidate and leaves the top level, so it is emitted as a child instead.
            foreach (var candidate in candidates.Values.ToArray())
            {
                var details = _Document.d1;
                IEnumerable<MemberRelation> relations = details == null ? null : DataExtensions.EnsureNotNull<MemberRelation>(details.e(candidate.Record.Address));

                foreach (var relation in relations)
                {
                    ScopeCandidate dependent;
                    // The Contains check stops two candidates from adopting each other. If A
                    // already took B and B's relations list A, A is not added to B, because B is
                    // already in A.Dependents.
                    if (candidates.TryGetValue(relation.e, out dependent) && !dependent.Dependents.Contains(candidate))
                    {
                        candidate.Dependents.Add(dependent);
                        candidates.Remove(relation.e);
                    }
                }
            }

            // One pop serves the whole group, since every member shares this start offset.
            PopClosedScopes(entities[start].Range.StartOffset);

            ScopeDeclaration deepest = null;
            // Remaining top-level candidates become siblings under the same parent, in ascending
            // end-offset order.
            foreach (var candidate in candidates.Values.OrderBy(c => c.Record.EndOffset))
            {
                var scope = CreateScope(candidate, Top, ref deepest);
                if (_Stack.Count == 0)
                    Roots.Add(scope);
                else
                    _Stack.Peek().Children.Add(scope);
            }

            // The deepest new scope and its ancestors are pushed outermost first, so later
            // entities nest under that chain. Other new siblings are not pushed and cannot receive
            // later children.
            if (deepest != null)
            {
                foreach (var scope in EnumerateAncestors(deepest).Reverse())
                    _Stack.Push(scope);
            }
        }

        /// <summary>
        /// Builds the scope and, recursively, its dependents in ascending end order, updating
        /// deepest whenever a strictly greater Depth appears, so on ties the first one created is
        /// kept.
        /// </summary>
        private ScopeDeclaration CreateScope(ScopeCandidate candidate, ScopeDeclaration parent, ref ScopeDeclaration deepest)
        {
            var scope = new ScopeDeclaration(candidate.Entity, parent);
            if (deepest == null || scope.Depth > deepest.Depth)
                deepest = scope;

            foreach (var dependent in candidate.Dependents.OrderBy(c => c.Record.EndOffset))
                scope.Children.Add(CreateScope(dependent, scope, ref deepest));

            return scope;
        }

        /// <summary>
        /// Keeps the candidate whose Name text is shortest; on equal lengths the earlier one stays.
        /// </summary>
        private ScopeCandidate SelectShortestName(IGrouping<string, ScopeCandidate> group)
        {
            ScopeCandidate best = null;
            foreach (var candidate in group)
            {
                if (best?.Name == null || candidate.Name.ToString().Length < best.Name.ToString().Length)
                    best = candidate;
            }
            return best;
        }

        private ScopeCandidate CreateCandidate(Entity entity)
        {
            return new ScopeCandidate(_Document, entity, Localizer.t(_Document.w(entity.Range.Address).k), _Document.x(entity.Range.Address));
        }

        /// <summary>
        /// A mutable holder used only while one group is resolved; its Dependents become child
        /// scopes in CreateScope.
        /// </summary>
        private class ScopeCandidate
        {
            private readonly Document2 _Document;
            public Entity Entity;
            public EntityDeclaration Location;
            public Localizer Name;

            public EntityRange Record => Entity.Range;

            public List<ScopeCandidate> Dependents = new List<ScopeCandidate>();

            public ScopeCandidate(Document2 document, Entity entity, Localizer name, EntityDeclaration location)
            {
                _Document = document;
                Entity = entity;
                Name = name;
                Location = location;
            }

            public override string ToString()
            {
                return _Document.w(Record.Address).h;
            }
        }
    }

    /// <summary>
    /// The result of CreateIndex: groups in creation order with the global group last, plus
    /// NamesByOffset taken straight from the document's a.
    /// </summary>
    public class NavigationNode
    {
        public readonly NavigationGroup[] Groups;
        public readonly Dictionary<uint, EntityEntry> NamesByOffset;

        internal NavigationNode(NavigationGroup[] groups, Dictionary<uint, EntityEntry> namesByOffset)
        {
            Groups = groups;
            NamesByOffset = namesByOffset;
        }

        /// <summary>
        /// One navigation entry. Label is filled only for callable kinds, and even then may be null
        /// when signature extraction fails.
        /// </summary>
        public struct NavigationLeaf
        {
            public readonly ScopeDeclaration Scope;
            public readonly EntityEntry Symbol;
            public readonly string Label;
            public readonly bool IsDeclaration;

            public NavigationLeaf(ScopeDeclaration scope, EntityEntry symbol, string label, bool isDeclaration)
            {
                Scope = scope;
                Symbol = symbol;
                Label = label;
                IsDeclaration = isDeclaration;
            }

            public override string ToString()
            {
                return Symbol.k;
            }
        }

        public class NavigationGroup
        {
            public readonly string DisplayName;
            public readonly int Line;
            public readonly SymbolKind Kind;
            public readonly int Position;
            public readonly int Length;
            public readonly bool IsGlobal;
            public readonly List<NavigationLeaf> Entries = new List<NavigationLeaf>();

            public NavigationGroup(SymbolKind kind, string displayName, int line, int position, int length, bool isGlobal)
            {
                Kind = kind;
                Position = position;
                IsGlobal = isGlobal;
                Length = length;
                DisplayName = displayName;
                Line = line;
            }

            public override string ToString()
            {
                return DisplayName + " (" + (Entries == null ? 0 : Entries.Count).ToString() + " items)";
            }
        }

        /// <summary>
        /// All indexing happens in the constructor; Build only snapshots the collected groups.
        /// </summary>
        public class ScopeIndexBuilder
        {
            private NavigationGroup _GlobalGroup;
            private readonly NavigationInfo _Info;
            private readonly SourceText _Source;
            private readonly Lexer _Lexer;

            public NavigationNode Build()
            {
                return new NavigationNode(_Groups.ToArray(), _Info._Document.a);
            }

            private readonly Dictionary<uint, NavigationGroup> _GroupsByScope = new Dictionary<uint, NavigationGroup>();
            private readonly Dictionary<uint, NavigationGroup> _GlobalGroupsByScope = new Dictionary<uint, NavigationGroup>();
            private readonly Dictionary<string, NavigationGroup> _GroupsByName = new Dictionary<string, NavigationGroup>();
            private readonly Dictionary<uint, MemberDetails> _MembersByRelation = new Dictionary<uint, MemberDetails>();
            private readonly List<NavigationGroup> _Groups = new List<NavigationGroup>();

            public ScopeIndexBuilder(NavigationInfo info, SourceText source)
            {
                _Info = info;
                // Builds a reverse map from each relation's e to the MemberDetails that lists it.
                // If two details list the same e, the later one in enumeration order wins.
                foreach (MemberDetails details in info._Document.d1.b.Values)
                {
                    if (details.c != null)
                    {
                        foreach (MemberRelation relation in details.c)
                            _MembersByRelation[relation.e] = details;
                    }
                }

                _Source = source;
                _Lexer = new Lexer(null, false);
                AddScopes(info.RootScopes, null, 0);
                // The global group is appended after all others, so it always comes last.
                if (_GlobalGroup != null)
                    _Groups.Add(_GlobalGroup);
            }

            /// <summary>
            /// Decodes the bytes from StartOffset through EndOffset inclusive as UTF-8, cuts at the
            /// first ';' or '{', and rejoins the non-whitespace, non-comment tokens. "int  Foo(int
            /// a) {" becomes "int Foo(int a)". Any exception gives null.
            /// </summary>
            private string ExtractSignature(ScopeDeclaration scope)
            {
                try
                {
                    string text = Encoding.UTF8.GetString(_Source.Bytes, scope.StartOffset, scope.EndOffset - scope.StartOffset + 1);
                    int end = text.IndexOfAny(new[] { ';', '{' });
                    if (end != -1)
                        text = text.Substring(0, end);

                    Lexer2.TokenType state = Lexer2.TokenType.Whitespace;
                    Lexer2.Token[] tokens = _Lexer.Tokenize(text, ref state, true);
                    StringBuilder result = new StringBuilder();
                    foreach (Lexer2.Token token in tokens)
                    {
                        if (token.Type != Lexer2.TokenType.Whitespace && token.Type != Lexer2.TokenType.Comment)
                        {
                            string tokenText = text.Substring(token.Start, token.Length);
                            // A single space is emitted only where the source had whitespace
                            // before the token and something has already been written, so there is
                            // no leading space and runs collapse to one.
                            if (token.Start > 0 && char.IsWhiteSpace(text[token.Start - 1]) && result.Length > 0)
                                result.Append(" ");
                            result.Append(tokenText);
                        }
                    }

                    return result.ToString();
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// Scopes of a grouped kind become leaves and are not descended into; any other scope
            /// is descended with level one higher. At the top level a leaf goes to the related
            /// member's global group if one exists, else to a group named after its enclosing
            /// scope, else to the single global group.
            /// </summary>
            private void AddScopes(IEnumerable<ScopeDeclaration> scopes, ScopeDeclaration parent, int level)
            {
                if (scopes == null)
                    return;

                foreach (var scope in scopes)
                {
                    if (IsGroupedKind(scope.EntityKind))
                    {
                        if (parent == null)
                        {
                            MemberDetails details;
                            if (_MembersByRelation.TryGetValue(scope.RawFlags, out details))
                                GetGroup(details.e, details.f, level, 0, 0, true).Entries.Add(CreateLeaf(scope, true));
                            else
                            {
                                string name = scope.QualifiedName.GetScope()?.q(MemberFlags.f);
                                if (name != null)
                                    GetNamedGroup(name, SymbolKind.c1).Entries.Add(CreateLeaf(scope, true));
                                else
                                {
                                    if (_GlobalGroup == null)
                                        _GlobalGroup = new NavigationGroup(SymbolKind.e1, "(global scope)", 0, 0, 0, false);
                                    _GlobalGroup.Entries.Add(CreateLeaf(scope, false));
                                }
                            }
                        }
                        else
                            GetGroup(parent.RawFlags, parent.EntityKind, level, parent.StartOffset, parent.EndOffset - parent.StartOffset, false).Entries.Add(CreateLeaf(scope, true));
                    }
                    else
                        AddScopes(scope.Children, scope, level + 1);
                }
            }

            private NavigationLeaf CreateLeaf(ScopeDeclaration scope, bool isDeclaration)
            {
                string label = null;
                if (SymbolKindExtensions.IsCallable(scope.EntityKind))
                    label = ExtractSignature(scope);
                return new NavigationLeaf(scope, _Info._Document.w(scope.RawFlags), label, isDeclaration);
            }

            /// <summary>
            /// Global and non-global groups use separate id maps, so one id can own one of each. A
            /// global group is also shared by display name with GetNamedGroup, so equal names
            /// merge; a missing name becomes "???".
            /// </summary>
            private NavigationGroup GetGroup(uint id, SymbolKind kind, int line, int position, int length, bool isGlobal)
            {
                Dictionary<uint, NavigationGroup> groups = isGlobal ? _GlobalGroupsByScope : _GroupsByScope;
                NavigationGroup group;
                if (groups.TryGetValue(id, out group))
                    return group;

                EntityEntry entry = _Info._Document.w(id);
                string name = entry.h ?? "???";
                if (isGlobal && _GroupsByName.TryGetValue(name, out group))
                {
                    groups[id] = group;
                    return group;
                }

                groups[id] = group = new NavigationGroup(kind, name, line, position, length, isGlobal);
                if (isGlobal)
                    _GroupsByName[name] = group;
                _Groups.Add(group);
                return group;
            }

            /// <summary>
            /// Lookup is by name only; the kind and position given on first creation are kept for
            /// all later callers.
            /// </summary>
            private NavigationGroup GetNamedGroup(string name, SymbolKind kind, int line = 0, int position = 0, int length = 0)
            {
                NavigationGroup group;
                if (!_GroupsByName.TryGetValue(name, out group))
                {
                    _GroupsByName[name] = group = new NavigationGroup(kind, name, line, position, length, true);
                    _Groups.Add(group);
                }
                return group;
            }

            /// <summary>
            /// Exactly nine kinds are treated as leaf entries; every other kind is treated as a
            /// container to descend into.
            /// </summary>
            private static bool IsGroupedKind(SymbolKind kind)
            {
                switch (kind)
                {
                    case SymbolKind.x:
                    case SymbolKind.w:
                    case SymbolKind.e:
                    case SymbolKind.a:
                    case SymbolKind.y:
                    case SymbolKind.q:
                    case SymbolKind.b1:
                    case SymbolKind.z:
                    case SymbolKind.g:
                        return true;
                    default:
                        return false;
                }
            }
        }
    }
}
