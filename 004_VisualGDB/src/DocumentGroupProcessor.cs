/*
 * Reports source references for symbol search results to SourceModel, one file at a time.
 * ProcessBuckets turns the entries of the SymbolBucket inputs into RawResult values and groups
 * them by the file name each symbol carries. It then splits the groups into files the project
 * knows as translation units and files it does not. Each translation unit is parsed once, and its
 * own results are reported. Any other group whose file is among the unit's included files is
 * reported through the same parse session and dropped from the leftover map. Files still left are
 * resolved and parsed one by one. The nested structs are value-equality records that carry data
 * between these steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.Documents;
using ZalmeZa.Parsing;
using ZalmeZa.Parsing.SemanticOutline;

internal class DocumentGroupProcessor
{
    /// <summary>
    /// Scoped to the AI component of the EntryLogger given to the constructor. ProcessBuckets logs
    /// each parse or header failure here and does not rethrow it.
    /// </summary>
    private readonly ILogger logger;

    public DocumentGroupProcessor(EntryLogger services)
    {
        logger = services.CreateScope(EntryLogger.Component.AI);
    }

    /// <summary>
    /// Returns nothing: results leave only through SourceModel.ReportReferencesFor. Each file name
    /// is reported at most once, because every group is either visited once in the unit loop or
    /// taken out of the map after its header report. With an empty bucket array, both collections
    /// stay empty and no file is read.
    /// </summary>
    public void ProcessBuckets(SymbolBucket[] buckets, IReadyState progress)
    {
        // Plain-text buckets keep every entry whatever its flags. Other buckets keep an entry only
        // when IsIncluded returns true for its reference flags. The query is lazy and is
        // enumerated once, by the GroupBy below.
        var allResults = buckets.SelectMany(bucket => DataExtensions.EnsureNotNull<OutlineModel.NodeEntry>(bucket.Entries)
            .Where(entry => bucket.Descriptor.Category == CursorCategory.Text || bucket.IsIncluded(SymbolKindExtensions.GetReferenceFlags(entry.Symbol.Flags)))
            .Select(entry => new RawResult(bucket, entry.Project, entry.Symbol)));

        // Results for files that are not translation units, keyed by file name. Parsed units
        // remove the entries they claim as headers, and whatever remains goes to the fallback loop
        // at the end.
        Dictionary<string, RawResult[]> fileUrlToSymbols = new Dictionary<string, RawResult[]>();
        List<PendingTuGroup> pendingTUBasedGroups = new List<PendingTuGroup>();
        // Result.Name is used as the file path from here on. Each group takes its project from its
        // first result only, so results from several projects in one file are all parsed with that
        // one project.
        foreach (var g in allResults.GroupBy(r => r.Result.Name))
        {
            RawResult sample = g.First();
            ProjectCodeSense project = sample.Project;
            FileHandle tu = project.GetTranslationUnit(g.Key);
            // An invalid handle means the project does not treat this file as a translation unit,
            // so the group waits in the map for a unit that includes it.
            if (tu.IsValid)
                pendingTUBasedGroups.Add(new PendingTuGroup(project, tu, g.ToArray()));
            else
                fileUrlToSymbols[g.Key] = g.ToArray();
        }

        foreach (PendingTuGroup group in pendingTUBasedGroups)
        {
            // GroupBy never yields an empty group, so index 0 always exists.
            string file = group.Results[0].Result.Name;
            // Any exception for this file is logged, and the loop moves on to the next group. If
            // the exception comes before ReportReferencesFor, none of this file's results are
            // reported.
            try
            {
                SourceText text = group.Project.ReadSourceText(file);
                (progress as UiDispatcher.BackgroundTask)?.ReportProgress(new StatusReport("Analyzing " + PathUtil2.Normalize(file) + "...", -1d));
                // The session must stay open while the headers below are reported, because they
                // reuse session.GetTarget() from this parse.
                using (SharedResource session = group.Project.CreateParseSession(group.Tu, file, DependencyFlags.Full, text))
                {
                    SourceModel.ReportReferencesFor(new DocumentPath(file, null, default(bool?)), session.GetTarget(), Convert(group.Results), text);
                    // Header failures are caught separately so the file's own references, already
                    // reported, are kept. Headers not yet reached stay in the map, where a later
                    // unit that includes them or the fallback loop can still handle them.
                    try
                    {
                        foreach (string header in session.Owner.GetParseResult().IncludedFiles)
                        {
                            RawResult[] headerResults;
                            // Only included files that have search results of their own are read
                            // and reported; the rest are passed over.
                            if (fileUrlToSymbols.TryGetValue(header, out headerResults))
                            {
                                SourceText headerText = group.Project.ReadSourceText(header);
                                SourceModel.ReportReferencesFor(new DocumentPath(header, null, default(bool?)), session.GetTarget(), Convert(headerResults), headerText);
                                // Removing the header stops a second report from another unit that
                                // includes it and from the fallback loop. The removal does not
                                // disturb this loop, which walks IncludedFiles and not the
                                // dictionary.
                                fileUrlToSymbols.Remove(header);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.LogException(ex, "when trying to process headers for " + file, ProbeOptions.None);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex, "when trying to parse " + file, ProbeOptions.None);
            }
        }

        // Fallback for files that no parsed unit included: each is resolved and parsed on its own.
        // The dictionary is not changed while it is enumerated here.
        foreach (var kv in fileUrlToSymbols)
        {
            try
            {
                ProjectCodeSense project = kv.Value[0].Project;
                bool unused;
                // When no valid handle comes back, the file is skipped without a log entry; the
                // out value is ignored.
                FileHandle handle = project.ResolveCompletion(kv.Key, false, default(FileHandle), out unused);
                if (!handle.IsValid)
                    continue;

                SourceText text = project.ReadSourceText(kv.Key);
                using (SharedResource session = project.CreateParseSession(handle, kv.Key, DependencyFlags.Full, text))
                {
                    SourceModel.ReportReferencesFor(new DocumentPath(kv.Key, null, default(bool?)), session.GetTarget(), Convert(kv.Value), text);
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex, "when trying to parse " + kv.Key, ProbeOptions.None);
            }
        }
    }

    /// <summary>
    /// Maps each result to a slot that pairs the bucket's SymbolInfo with the line of the match,
    /// keeping array order. A null array returns null rather than an empty array.
    /// </summary>
    private SourceModel.ReferenceSlot[] Convert(RawResult[] symbols)
    {
        if (symbols == null)
            return null;
        return DataExtensions.ArraySelect<RawResult, SourceModel.ReferenceSlot>(symbols, symbol => new SourceModel.ReferenceSlot(symbol.Object.SymbolInfo, symbol.Result.Line));
    }

    /// <summary>
    /// Value-type key over a name, an ItemSize and a SymbolKind, with equality and hashing on all
    /// three fields. ToString gives "SimpleSymbolKey { FQN = …, Type = …, TokenType = … }", and
    /// Deconstruct allows var (fqn, type, kind) = key.
    /// </summary>
    internal struct SymbolKey : System.IEquatable<SymbolKey>
    {
        string fqn;
        ItemSize type;
        SymbolKind tokenType;

        public SymbolKey(string fqn, ItemSize type, SymbolKind tokenType)
        {
            this.fqn = fqn;
            this.type = type;
            this.tokenType = tokenType;
        }

        public string Fqn
        {
            [InternalMarkerAttribute3]
            get { return fqn; }
            set { this.fqn = value; }
        }

        public ItemSize Type
        {
            [InternalMarkerAttribute3]
            get { return type; }
            set { this.type = value; }
        }

        public SymbolKind TokenType
        {
            [InternalMarkerAttribute3]
            get { return tokenType; }
            set { this.tokenType = value; }
        }

        [InternalMarkerAttribute3]
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("SimpleSymbolKey");
            sb.Append(" { ");
            if (PropertiesToString(sb))
                sb.Append(' ');
            sb.Append('}');
            return sb.ToString();
        }
        [InternalMarkerAttribute3]
        bool PropertiesToString(System.Text.StringBuilder sb)
        {
            sb.Append("FQN = "); sb.Append((object)Fqn);
            sb.Append(", Type = "); sb.Append(Type.ToString());
            sb.Append(", TokenType = "); sb.Append(TokenType.ToString());
            return true;
        }
        public static bool operator !=(SymbolKey a, SymbolKey b) { return !(a == b); }
        public static bool operator ==(SymbolKey a, SymbolKey b) { return a.Equals(b); }
        [InternalMarkerAttribute3]
        public override int GetHashCode()
        {
            // Combines the three field hashes by multiplying by -1521134295 and adding, wrapping
            // on overflow. For example, a null fqn hashes to 0 and a type hash of 5 gives 5. Then
            // 5 * -1521134295 = -7605671475 wraps to 984263117 before the token-type hash is
            // added.
            int hashCode = 0;
            unchecked
            {
                hashCode = System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(fqn);
                hashCode = hashCode * -1521134295 + System.Collections.Generic.EqualityComparer<ItemSize>.Default.GetHashCode(type);
                hashCode = hashCode * -1521134295 + System.Collections.Generic.EqualityComparer<SymbolKind>.Default.GetHashCode(tokenType);
            }
            return hashCode;
        }
        [InternalMarkerAttribute3]
        public override bool Equals(object obj)
        {
            // Returns false for null or for any object that is not a boxed SymbolKey.
            return obj is SymbolKey && Equals((SymbolKey)obj);
        }
        [InternalMarkerAttribute3]
        public bool Equals(SymbolKey other)
        {
            return
            System.Collections.Generic.EqualityComparer<string>.Default.Equals(fqn, other.fqn) &&
            System.Collections.Generic.EqualityComparer<ItemSize>.Default.Equals(type, other.type) &&
            System.Collections.Generic.EqualityComparer<SymbolKind>.Default.Equals(tokenType, other.tokenType);
        }
        [InternalMarkerAttribute3]
        public void Deconstruct(out string Fqn, out ItemSize Type, out SymbolKind TokenType)
        {
            Fqn = this.Fqn;
            Type = this.Type;
            TokenType = this.TokenType;
        }
    }

    /// <summary>
    /// Outline node for one resolved symbol. It keeps the symbol and its source language; the
    /// language decides both its category and whether its entries pass IsIncluded.
    /// </summary>
    public class SymbolBucket : OutlineModel.Node
    {
        public readonly SymbolResolutionBase SymbolInfo;
        public readonly LanguageRegistry SourceKind;

        public SymbolBucket(SymbolResolutionBase symbolInfo, OutlineModel.NodeDescriptor descriptor, LanguageRegistry sourceKind)
            : base(descriptor, null)
        {
            SymbolInfo = symbolInfo;
            SourceKind = sourceKind;
        }

        /// <summary>
        /// Picks one category: Keyword for special names, then Text for plain-text sources,
        /// otherwise Symbol. ProcessBuckets keeps every entry of a bucket whose Category equals
        /// Text, so these choices change which entries are searched.
        /// </summary>
        public static SymbolBucket Create(SymbolResolutionBase symbol)
        {
            CanonicalSymbolID id = symbol.CanonicalId;
            DriverSpecificSymbolID driverId = id.ToDriverSpecificID();
            LanguageRegistry sourceKind = symbol.Language;
            OutlineModel.NodeDescriptor descriptor = new OutlineModel.NodeDescriptor { Source = Localizer.GetDescriptor(driverId) };
            if (Localizer.IsSpecialName(driverId.RawName))
                descriptor.Category = CursorCategory.Keyword;
            else if (sourceKind == LanguageRegistry.PlainText)
                descriptor.Category = CursorCategory.Text;
            else
                descriptor.Category = CursorCategory.Symbol;

            // When there is no raw name, the descriptor points at the symbol's file instead, and
            // Unresolved is ORed into the category chosen above. Because the filter in
            // ProcessBuckets tests Category for exact equality with Text, this extra flag can send
            // a plain-text bucket through IsIncluded.
            if (driverId.RawName == null)
            {
                descriptor.Source = new CppSession.SourceDescriptor(symbol.FilePath);
                descriptor.Category = descriptor.Category | CursorCategory.Unresolved;
            }
            return new SymbolBucket(symbol, descriptor, sourceKind);
        }

        /// <summary>
        /// Unsupported languages exclude every entry. Otherwise an entry counts when its reference
        /// flags map to any kind other than None.
        /// </summary>
        public bool IsIncluded(AssignmentKind kind)
        {
            if (SourceKind == LanguageRegistry.Unsupported)
                return false;
            return kind != AssignmentKind.None;
        }
    }

    /// <summary>
    /// One search hit: the bucket it came from, the project it was found in, and the symbol info
    /// whose Name is the file and whose Line is the match. Equality covers all three fields, so
    /// ProcessBuckets can group these by file name.
    /// </summary>
    internal struct RawResult : System.IEquatable<RawResult>
    {
        SymbolBucket @object;
        ProjectCodeSense project;
        CppSession.SymbolInfo result;

        public RawResult(SymbolBucket @object, ProjectCodeSense project, CppSession.SymbolInfo result)
        {
            this.@object = @object;
            this.project = project;
            this.result = result;
        }

        public SymbolBucket Object
        {
            [InternalMarkerAttribute3]
            get { return @object; }
            set { this.@object = value; }
        }

        public ProjectCodeSense Project
        {
            [InternalMarkerAttribute3]
            get { return project; }
            set { this.project = value; }
        }

        public CppSession.SymbolInfo Result
        {
            [InternalMarkerAttribute3]
            get { return result; }
            set { this.result = value; }
        }

        [InternalMarkerAttribute3]
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("RawResultKey");
            sb.Append(" { ");
            if (PropertiesToString(sb))
                sb.Append(' ');
            sb.Append('}');
            return sb.ToString();
        }
        [InternalMarkerAttribute3]
        bool PropertiesToString(System.Text.StringBuilder sb)
        {
            sb.Append("Object = "); sb.Append((object)Object);
            sb.Append(", Project = "); sb.Append((object)Project);
            sb.Append(", Result = "); sb.Append(Result.ToString());
            return true;
        }
        public static bool operator !=(RawResult a, RawResult b) { return !(a == b); }
        public static bool operator ==(RawResult a, RawResult b) { return a.Equals(b); }
        [InternalMarkerAttribute3]
        public override int GetHashCode()
        {
            int hashCode = 0;
            unchecked
            {
                hashCode = System.Collections.Generic.EqualityComparer<SymbolBucket>.Default.GetHashCode(@object);
                hashCode = hashCode * -1521134295 + System.Collections.Generic.EqualityComparer<ProjectCodeSense>.Default.GetHashCode(project);
                hashCode = hashCode * -1521134295 + System.Collections.Generic.EqualityComparer<CppSession.SymbolInfo>.Default.GetHashCode(result);
            }
            return hashCode;
        }
        [InternalMarkerAttribute3]
        public override bool Equals(object obj)
        {
            return obj is RawResult && Equals((RawResult)obj);
        }
        [InternalMarkerAttribute3]
        public bool Equals(RawResult other)
        {
            return
            System.Collections.Generic.EqualityComparer<SymbolBucket>.Default.Equals(@object, other.@object) &&
            System.Collections.Generic.EqualityComparer<ProjectCodeSense>.Default.Equals(project, other.project) &&
            System.Collections.Generic.EqualityComparer<CppSession.SymbolInfo>.Default.Equals(result, other.result);
        }
        [InternalMarkerAttribute3]
        public void Deconstruct(out SymbolBucket Object, out ProjectCodeSense Project, out CppSession.SymbolInfo Result)
        {
            Object = this.Object;
            Project = this.Project;
            Result = this.Result;
        }
    }

    /// <summary>
    /// A translation-unit file waiting to be parsed, together with its project, its handle and the
    /// results found in it. Equality compares the results array by reference, since arrays do not
    /// override Equals. Two groups with equal but separate arrays are therefore not equal.
    /// </summary>
    private struct PendingTuGroup : System.IEquatable<PendingTuGroup>
    {
        ProjectCodeSense project;
        FileHandle tu;
        RawResult[] rawResults;

        public PendingTuGroup(ProjectCodeSense project, FileHandle tu, RawResult[] rawResults)
        {
            this.project = project;
            this.tu = tu;
            this.rawResults = rawResults;
        }

        public ProjectCodeSense Project
        {
            [InternalMarkerAttribute3]
            get { return project; }
            set { this.project = value; }
        }

        public FileHandle Tu
        {
            [InternalMarkerAttribute3]
            get { return tu; }
            set { this.tu = value; }
        }

        public RawResult[] Results
        {
            [InternalMarkerAttribute3]
            get { return rawResults; }
            set { this.rawResults = value; }
        }

        [InternalMarkerAttribute3]
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("PendingTUBasedGroup");
            sb.Append(" { ");
            if (PropertiesToString(sb))
                sb.Append(' ');
            sb.Append('}');
            return sb.ToString();
        }
        [InternalMarkerAttribute3]
        bool PropertiesToString(System.Text.StringBuilder sb)
        {
            sb.Append("Project = "); sb.Append((object)Project);
            sb.Append(", TU = "); sb.Append(Tu.ToString());
            // Append(object) on an array writes its type name, not its elements, so the results
            // are not listed in the text.
            sb.Append(", Results = "); sb.Append((object)Results);
            return true;
        }
        public static bool operator !=(PendingTuGroup a, PendingTuGroup b) { return !(a == b); }
        public static bool operator ==(PendingTuGroup a, PendingTuGroup b) { return a.Equals(b); }
        [InternalMarkerAttribute3]
        public override int GetHashCode()
        {
            int hashCode = 0;
            unchecked
            {
                hashCode = System.Collections.Generic.EqualityComparer<ProjectCodeSense>.Default.GetHashCode(project);
                hashCode = hashCode * -1521134295 + System.Collections.Generic.EqualityComparer<FileHandle>.Default.GetHashCode(tu);
                hashCode = hashCode * -1521134295 + System.Collections.Generic.EqualityComparer<RawResult[]>.Default.GetHashCode(rawResults);
            }
            return hashCode;
        }
        [InternalMarkerAttribute3]
        public override bool Equals(object obj)
        {
            return obj is PendingTuGroup && Equals((PendingTuGroup)obj);
        }
        [InternalMarkerAttribute3]
        public bool Equals(PendingTuGroup other)
        {
            return
            System.Collections.Generic.EqualityComparer<ProjectCodeSense>.Default.Equals(project, other.project) &&
            System.Collections.Generic.EqualityComparer<FileHandle>.Default.Equals(tu, other.tu) &&
            System.Collections.Generic.EqualityComparer<RawResult[]>.Default.Equals(rawResults, other.rawResults);
        }
        [InternalMarkerAttribute3]
        public void Deconstruct(out ProjectCodeSense Project, out FileHandle Tu, out RawResult[] Results)
        {
            Project = this.Project;
            Tu = this.Tu;
            Results = this.Results;
        }
    }
}
