/*
 * Gathers script files with a given extension from registered search roots and runs one script
 * against a C/C++ source file. Each file path gets one cached SourceEntry, which re-parses its
 * script only when the file's write time changes; FilterByKind then picks entries by the symbol
 * kinds listed in their SuggestFor block. ExecuteScript creates a work directory and opens a
 * standalone engine session to find entities by name. It deserializes their preprocessed data,
 * parses and evaluates the script with those values plus any extra expression arguments, and
 * writes the output. Search roots must be added before the first LoadEntries call, because entries
 * are built once and reused until a reload is requested.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using RefactorScript;

public class FileCollection
{
    public readonly string Extension;
    private SourceEntryBase[] entries;

    /// <summary>
    /// Branches are tested in order and the first match wins. A data member kind gets "Variable"
    /// and can also get "Field" and "FunctionArgument". A kind that matches no branch gets an empty
    /// array, which Reload skips.
    /// </summary>
    private static string[] GetKindTags(SymbolKind kind)
    {
        var tags = new List<string>();
        if (kind == SymbolKind.a1)
            tags.Add("Typedef");
        else if (kind == SymbolKind.o)
            tags.Add("Enum");
        else if (SymbolKindExtensions.IsTypeLike(kind))
            tags.Add("Record");
        else if (kind == SymbolKind.i)
            tags.Add("Value");
        else if (SymbolKindExtensions.IsDataMember(kind))
        {
            tags.Add("Variable");
            if (SymbolKindExtensions.IsFieldOrVariable(kind))
                tags.Add("Field");
            if (kind == SymbolKind.l)
                tags.Add("FunctionArgument");
        }
        else if (SymbolKindExtensions.IsCallable(kind))
            tags.Add("Function");
        return tags.ToArray();
    }

    /// <summary>
    /// Uses the cached entries unless none have been loaded yet. Entries are sorted by Description,
    /// or by file name when the script had no description.
    /// </summary>
    public SourceEntryBase[] FilterByKind(SymbolKind kind)
    {
        return LoadEntries().OfType<SourceEntry>().Where(entry => entry.SupportsKind(kind)).OrderBy(entry => entry.Description ?? NativePath.GetFileName(entry.FilePath)).ToArray();
    }

    public string MainFile { get; private set; }


    public void AddSearchRoot(string path, bool isAuxiliary)
    {
        // Only the first non-auxiliary root becomes MainFile; later ones never replace it.
        this.searchRoots.Add(new() { Path = path, IsAuxiliary = isAuxiliary });

        if (!isAuxiliary && this.MainFile == null)
            this.MainFile = path;
    }

    private List<SearchRoot> searchRoots = new List<SearchRoot>();
    /// <summary>
    /// Keyed by the full path returned by Directory.GetFiles and kept across reloads, so an
    /// unchanged file is not parsed again.
    /// </summary>
    private Dictionary<string, SourceEntry> entryCache = new Dictionary<string, SourceEntry>();

    public FileCollection(string extension)
    {
        this.Extension = extension;
    }

    public SourceEntryBase[] LoadEntries(bool reload = false)
    {
        // Rescans every root on the first call or when reload is true; otherwise it returns the
        // previous array.
        if (reload || this.entries == null)
        {
            // Keyed by bare file name, ignoring case, so same-named files in different folders
            // collapse to one entry. For example, if roots A and B both contain x.ext, the entry
            // from B, which is scanned later, is kept.
            var found = new Dictionary<string, SourceEntry>(StringComparer.InvariantCultureIgnoreCase);
            foreach (var root in this.searchRoots)
            {
                // A root whose directory does not exist is skipped without error.
                if (Directory.Exists(root.Path))
                    foreach (var file in Directory.GetFiles(root.Path, "*" + this.Extension, SearchOption.AllDirectories))
                        if (this.entryCache.TryGetValue(file, out var entry))
                        {
                            found[Path.GetFileName(file)] = entry;
                            // Reload parses again only if the file's write time differs from the
                            // one recorded.
                            entry.Reload();
                        }
                        else
                        {
                            found[Path.GetFileName(file)] = this.entryCache[file] = new(file, root.IsAuxiliary);
                        }
            }

            this.entries = found.Values.ToArray();
        }

        return this.entries;
    }

    public static void RunScript(string workDirectory, string[] args, Action<string> log, bool dumpTokens = false)
    {
        // At least six arguments are required, so at least one name is always passed. Names start
        // at index 5 and are unescaped.
        if (args.Length < 6)
            throw new Exception("Usage: <script> <source> <CFLAGS file> <target file> <extra script args> <FQNs...>");

        var scriptFile = args[0];
        var sourceFile = args[1];
        var flagsFile = args[2];
        var outputFile = args[3];
        var extraArgs = args[4];
        var names = args.Skip(5).ArraySelect(name => KeyValueSplitter.UnescapeArgument(name));
        ExecuteScript(workDirectory, scriptFile, Path.GetFullPath(sourceFile), flagsFile, outputFile, extraArgs, names, log, dumpTokens);
    }

    public static void ExecuteScript(string workDirectory, string scriptFile, string sourceFile, string flagsFile, string outputFile, string extraArgs, string[] names, Action<string> log, bool dumpTokens)
    {
        // The finally block moves the work directory to the trash. Rejecting an existing
        // directory, before the try begins, keeps the run from discarding a directory it did not
        // create.
        if (Directory.Exists(workDirectory))
            throw new Exception(workDirectory + " already exists");

        try
        {
            log.Invoke("Processing " + scriptFile + "...");

            string[] flags = [];
            // A flags file of "-" means no compiler flags; otherwise each line, trimmed, is one
            // flag.
            if (flagsFile != "-")
                flags = File.ReadAllLines(flagsFile).ArraySelect(line => line.Trim());
            if (!File.Exists(sourceFile))
                throw new Exception("Missing " + sourceFile);
            // When no output path is given, or it is "-", the output goes next to the source with
            // an .out extension.
            if (string.IsNullOrEmpty(outputFile) || outputFile == "-")
                outputFile = Path.ChangeExtension(sourceFile, ".out");
            Directory.CreateDirectory(workDirectory);

            using var context = new EngineFactory(EngineFactory.HostMode.Standalone);
            using var session = context.CreateSession(workDirectory, flags, flags, null, false);
            var file = session.RegisterFile(sourceFile);
            var entities = session.GetIncludeFiles(file, sourceFile, names);
            // The run fails unless at least one entity matches the requested names.
            if (entities.Length == 0)
                throw new Exception($"{sourceFile} does not contain any entities matching the given names.");

            log.Invoke("Found the following entities matching the input filters:");
            foreach (var entity in entities)
                log.Invoke("\t" + Localizer.i(entity, MemberFlags.f));

            var data = session.GetPreprocessed(file, sourceFile, entities);
            // Values land in the same order as the entities; an entity missing from the data
            // leaves a null slot.
            var values = ObjectDeserializer.ReadArrayByNames(data, entities);

            var messages = new MessageSink();
            var parser = new SourceParser(File.ReadAllLines(scriptFile), messages);
            TokenDumper dumper = null;

            if (dumpTokens)
            {
                dumper = new();
                // Subscribes before Parse so that parse messages are captured for the .tok file.
                parser.MessageReported += dumper.OnMessage;
            }

            var units = parser.Parse();
            var mainUnit = SourceParser.FindMainUnit(units);
            // The script's first argument is always one list holding all deserialized values;
            // extra arguments follow in order.
            var arguments = new List<DataValue2>() { new DataValue2.ListValue(values) };

            // Null, "-" or "" means no extra arguments. Otherwise each expression is evaluated on
            // its own, with a separate message sink and no script units.
            if (extraArgs != null && extraArgs != "-" && extraArgs != "")
            {
                var extraMessages = new MessageSink();
                var extraContext = new EvalContext(new FileSourceProvider(), extraMessages);
                var evaluationContext = extraContext.CreateContext(new SourceUnit[] { });
                foreach (var node in SourceParser.ParseExpressions(extraArgs, extraMessages))
                {
                    var value = node.Evaluate(extraContext, evaluationContext);
                    arguments.Add(value);
                }
            }

            var evalContext = new EvalContext(new FileSourceProvider(), messages);
            evalContext.Run(mainUnit, null, evalContext.CreateContext(units), arguments.ToArray());

            foreach (var diagnostic in messages.Messages)
                log.Invoke(diagnostic.Format());

            // Any message at all fails the run, after every message has been logged, so no output
            // file is written.
            if (messages.Messages.Length != 0)
                throw new Exception("Found errors while running the script");

            var output = evalContext.GetOutput();

            File.WriteAllText(outputFile, output);
            // Runs after the output is written, because the dump also tokenizes the output file.
            dumper?.WriteTokens(scriptFile, sourceFile, outputFile, context);
            log.Invoke("Output saved to " + outputFile + ".");
        }
        finally
        {
            // Cleanup errors are swallowed so they neither replace an exception from the try block
            // nor fail a successful run.
            try
            {
                Cleaner.DeleteToTrash(workDirectory, null, false);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Holds the metadata read from one script file: its description, any load error and one flag
    /// for each symbol kind it is suggested for.
    /// </summary>
    private class SourceEntry : SourceEntryBase
    {
        const int MaxKinds = 32;

        private readonly string path;
        private readonly bool isAuxiliary;
        private string description;
        private Exception loadError;
        /// <summary>
        /// Indexed by the integer value of SymbolKind, with one slot for each of the first 32 kind
        /// values.
        /// </summary>
        private bool[] suggestedKinds = new bool[MaxKinds];

        /// <summary>
        /// Starts at DateTime's default value, so the first Reload parses the file.
        /// </summary>
        public DateTime lastWriteTime;

        public SourceEntry(string path, bool isAuxiliary)
        {
            this.path = path;
            this.isAuxiliary = isAuxiliary;
            this.Reload();
        }

        public string FilePath => this.path;

        public bool IsAuxiliary => this.isAuxiliary;

        public string Description
        {
            get => this.description;

            private set
            {
                this.description = value;
            }
        }

        public Exception LoadError
        {
            get => this.loadError;

            private set
            {
                this.loadError = value;
            }
        }

        public override string ToString()
        {
            return FilePath;
        }

        public void Reload()
        {
            try
            {
                // A missing file does not return early here; ReadAllLines then throws and the
                // error is stored in LoadError.
                if (File.Exists(FilePath) && File.GetLastWriteTime(FilePath) == this.lastWriteTime)
                    return;

                var parser = new SourceParser(File.ReadAllLines(FilePath), null);
                var unit = SourceParser.FindMainUnit(parser.Parse());
                // Taken from the first node of the Description block, and only if it is a text
                // comment; otherwise null.
                Description = (unit.FindBlock("Description")?.Nodes?.FirstOrDefault() as CommentNode.TextComment)?.Text;
                var suggestFor = unit.FindBlock("SuggestFor");

                // Without a SuggestFor block the flags are left unchanged.
                if (suggestFor != null)
                {
                    var tags = suggestFor.Nodes.OfType<CommentNode.TagNode>().ArraySelect(tag => tag.Tag);
                    // A slot is set when any of its kind's tags appears in the block. For example,
                    // a kind mapped to ["Variable", "Field"] is flagged if the block lists either
                    // tag.
                    for (var i = 0; i < suggestedKinds.Length; i++)
                    {
                        var kindTags = GetKindTags((SymbolKind) i);

                        if (kindTags.IsNullOrEmpty())
                            continue;

                        if (kindTags.Length == 1)
                            suggestedKinds[i] = tags.Contains(kindTags[0]);
                        else
                            suggestedKinds[i] = tags.Intersect(kindTags).FirstOrDefault() != null;
                    }
                }

                LoadError = null;
                // Recorded only on success, so after a failure the next Reload tries to parse
                // again.
                lastWriteTime = File.GetLastWriteTime(FilePath);
            }
            catch (Exception ex)
            {
                LoadError = ex;
            }
        }

        public bool SupportsKind(SymbolKind kind)
        {
            return suggestedKinds.TryGet((int) kind);
        }
    }

    private class FileSourceProvider : SourceProvider
    {
        private Lexer lexer = new(null);

        private Dictionary<string, SourceText> sources = new(StringComparer.InvariantCultureIgnoreCase);

        public string ReadSource(string path, int start, int end)
        {
            // Each path's text is loaded once and cached, ignoring case. A null path or a failed
            // load throws.
            var text = this.sources.GetOrInsert(path ?? throw new Exception("Unspecified source file"), key => SourceText.h(path)) ?? throw new Exception("Failed to load " + path);
            return text.o(start, end, this.lexer);
        }
    }

    /// <summary>
    /// Collects parse messages as text, then writes them together with per-line tokens of the
    /// source and output files to a .tok file beside the output.
    /// </summary>
    private class TokenDumper
    {
        public void OnMessage(object sender, ParseMessage message)
        {
            this.messages.Add($"{message.Kind} " + string.Join(" ", message.Arguments.ArraySelect(argument => argument.Describe())));
        }

        public void WriteTokens(string scriptFile, string sourceFile, string outputFile, EngineFactory context)
        {
            var options = new LexerOptions().Presets;
            var lexer = new Lexer(options);
            var state = Lexer2.TokenType.Whitespace;

            using (var writer = new StreamWriter(Path.ChangeExtension(outputFile, ".tok")))
            {
                writer.WriteLine("#" + scriptFile);
                foreach (var message in this.messages)
                    writer.WriteLine(message);
                foreach (var file in new string[] { sourceFile, outputFile })
                {
                    // Lexer state carries from line to line so constructs spanning lines tokenize
                    // correctly; it is reset at the start of each file.
                    state = Lexer2.TokenType.Whitespace;
                    writer.WriteLine("#" + file);
                    var lineNumber = 0;
                    foreach (var line in File.ReadAllLines(file))
                    {
                        var tokens = lexer.Tokenize(line, ref state, true);
                        // Each line is written as its zero-based index followed by
                        // type:start:length for each token.
                        writer.WriteLine($"{lineNumber++} " + string.Join(" ", tokens.ArraySelect(token => $"{(int) token.Type}:{token.Start}:{token.Length}")));
                    }
                }
            }
        }

        private List<string> messages = new List<string>();
    }

    private struct SearchRoot
    {
        public string Path;

        public bool IsAuxiliary;
    }
}
