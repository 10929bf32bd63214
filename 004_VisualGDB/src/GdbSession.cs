/*
 * Runs debugger queries through version-specific command formats, reply patterns and parsers held
 * in a workaround database that is loaded at session start. The queries cover symbol and line
 * lookup, source file lists, stack frames, signals, types, sections and inferiors. Most queries
 * format a command from the database, run it, join the console output and hand it to the matching
 * parser, turning failures and exceptions into null, false, -1 or an empty result.
 * Address-to-symbol and address-to-line answers go through a SymbolCache. OnAttached empties that
 * cache and marks the source file list for reloading; the list maps the debugger's short file
 * names to full paths. Signal settings are sent as GDB's handle or LLDB's process handle,
 * depending on the debugger version.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using VisualGDBExtensibility;

public abstract partial class GdbSession : GdbDebugger
{
    /// <summary>
    /// Set by OnSessionStarted; nearly every query below takes its command format and reply parser
    /// from it, and an empty database takes its place when loading fails.
    /// </summary>
    GDBController.GDBWorkaroundDatabase workarounds;
    /// <summary>
    /// True once LoadSourceFileList has parsed a file list; OnAttached clears it so the list is
    /// asked for again after each attach, and a missing reply leaves it false so the next call
    /// retries.
    /// </summary>
    bool sourceFilesLoaded;
    /// <summary>
    /// Holds address-to-symbol and address-to-line answers; emptied on attach.
    /// </summary>
    SymbolCache symbolCache = new SymbolCache();
    /// <summary>
    /// Cleared for good by GetFrame once the frame-info template fails and the $fp fallback
    /// succeeds; nothing in this class sets it back, not even OnAttached.
    /// </summary>
    bool useFrameInfoCommand = true;
    /// <summary>
    /// Maps ambiguous source file names to the full path to the file.
    /// </summary>
    Dictionary<string, string> fileNameMap = new Dictionary<string, string>();
    /// <summary>
    /// Source names listed without a full path, each once, in listing order; rebuilt by each
    /// LoadSourceFileList run that gets a list.
    /// </summary>
    List<string> unresolvedFileNames = new List<string>();

    public IEnumerable<KeyValuePair<string, string>> FileNameMappings
    {
        // Hands out the dictionary object itself; since LoadSourceFileList swaps in a new
        // dictionary, an enumerable obtained earlier keeps showing the old mappings.
        get { return fileNameMap; }
    }

    protected GdbSession(RegexPatterns patterns, GDBController.GDBSettings settings) : base(patterns, settings)
    {
        // Settings, not the argument: the base puts defaults in place of null settings.
        if (!Settings.DisableSignals)
            SignalController = new SignalTracker(this);
    }

    /// <summary>
    /// The symbol cache is emptied and the source list marked for reload, but fileNameMap is kept,
    /// and the next load copies its entries into the new map.
    /// </summary>
    protected override void OnAttached()
    {
        sourceFilesLoaded = false;
        symbolCache.ClearCaches();
    }

    /// <summary>
    /// Only the names without a full path; empty until a source list has been loaded.
    /// </summary>
    public IEnumerable<string> FileNames
    {
        get { return unresolvedFileNames; }
    }

    /// <summary>
    /// Seeds the line cache so a later GetFileAndLine for this exact address answers without asking
    /// the debugger.
    /// </summary>
    protected void AddCachedLocation(string file, int line, ulong address)
    {
        symbolCache.AddLocation(file, line, address);
    }

    /// <summary>
    /// Seeds the symbol cache; GetSymbolName then returns this name and start address for exactly
    /// this address.
    /// </summary>
    protected void AddCachedSymbol(ulong address, string name, uint symbolAddress)
    {
        symbolCache.AddSymbol(address, name, symbolAddress);
    }

    /// <summary>
    /// Retrieves the list of source files known to the debugger and resolves source paths to full paths.
    /// </summary>
    protected virtual void LoadSourceFileList()
    {
        // Skipped when relative paths are wanted, which leaves every name unmapped, or when this
        // attach already has a list.
        if (sourceFilesLoaded || Settings.UseRelativePathsOnly)
            return;
        var response = ExecuteDoneCommand("-file-list-exec-source-files");
        if (response == null)
            return;
        // GDB/MI reports "files" either as a list of tuples or as a tuple of named tuples; both
        // branches below take the same steps.
        var files = response.GetValue("files");

        if (files == null)
            return;

        unresolvedFileNames.Clear();
        // Keeps each unresolved name from being listed twice within one reply.
        var seen = new Dictionary<string, bool>();
        // Starting from a copy keeps earlier mappings while names now reported with a full path
        // overwrite them; readers see the old complete map until the final swap.
        var newMap = new Dictionary<string, string>(fileNameMap);

        if (files is MiOutput.MiList)
        {
            foreach (var item in (files as MiOutput.MiList).Items)
            {
                var tuple = item as MiOutput.MiTuple;
                if (tuple != null)
                {
                    var file = tuple.GetString("file");
                    var fullName = tuple.GetString("fullname");
                    if (file != null)
                    {
                        // Example: {file="main.c",fullname="/src/main.c"} maps main.c to
                        // /src/main.c, while {file="crt0.S"} with no fullname only lands in
                        // unresolvedFileNames.
                        if (fullName == null)
                        {
                            if (!seen.ContainsKey(file))
                            {
                                seen[file] = true;
                                unresolvedFileNames.Add(file);
                            }
                        }
                        else
                            newMap[file] = fullName;
                    }
                }
            }
        }
        else if (files is MiOutput.MiTuple)
        {
            foreach (var instruction in (files as MiOutput.MiTuple).Items)
            {
                var tuple = instruction.Value as MiOutput.MiTuple;
                if (tuple != null)
                {
                    var file = tuple.GetString("file");
                    var fullName = tuple.GetString("fullname");
                    if (file != null)
                    {
                        if (fullName == null)
                        {
                            if (!seen.ContainsKey(file))
                            {
                                seen[file] = true;
                                unresolvedFileNames.Add(file);
                            }
                        }
                        else
                            newMap[file] = fullName;
                    }
                }
            }
        }
        // Marked loaded only after a list was parsed; the new map replaces the old one in a single
        // assignment.
        sourceFilesLoaded = true;
        fileNameMap = newMap;
    }

    /// <summary>
    /// The source files of the debugged program as GDB lists them (asked once per attach): each
    /// name with its full path, or with null where GDB could not resolve it.
    /// </summary>
    public KeyValuePair<string, string>[] QuerySourceFiles()
    {
        // Mapped entries come first, followed by the unresolved names.
        LoadSourceFileList();
        var result = new List<KeyValuePair<string, string>>(fileNameMap);
        foreach (var file in unresolvedFileNames)
            result.Add(new KeyValuePair<string, string>(file, null));
        return result.ToArray();
    }

    /// <summary>
    /// Returns the full path for a reported name, loads the source list only on a miss, and returns
    /// the name unchanged when neither lookup finds it.
    /// </summary>
    protected string MapSourceFileName(string fileName)
    {
        string fullPath;
        if (fileNameMap.TryGetValue(fileName, out fullPath))
            return fullPath;

        // Loads only if this attach has no list yet; otherwise the call returns at once and the
        // retry sees the same map.
        LoadSourceFileList();
        if (fileNameMap.TryGetValue(fileName, out fullPath))
            return fullPath;

        return fileName;
    }

    protected override void OnSessionStarted()
    {
        base.OnSessionStarted();
        // The database is chosen by workaround directory and reported debugger version, so
        // templates and reply patterns fit what that version prints.
        workarounds = GDBController.GDBWorkaroundDatabase.Load(Patterns.WorkaroundDirectory, VersionInfo);
        if (workarounds == null)
        {
            LogError("Failed to load regular expressions for non-MI commands! Debugging will be limited.");
            // An empty database keeps the field non-null for the query methods.
            workarounds = new GDBController.GDBWorkaroundDatabase();
        }
    }

    /// <summary>
    /// Returns the address of the specified global symbol.
    /// </summary>
    public bool TryGetSymbolAddress(string symbol, out ulong address)
    {
        // The address stays 0 whenever false comes back before parsing; any exception, such as a
        // template the database lacks, also ends as false.
        address = 0;
        try
        {
            CommandResult result = ExecuteDoneFormatted(workarounds.GetSymbolAddr.CommandFormat, symbol);
            if (result == null)
                return false;

            // Console output arrives in chunks that may carry newlines; joining with spaces gives
            // the parser one line to match.
            var text = string.Join(" ", result.ConsoleOutput.ToArray()).Replace('\n', ' ');
            return workarounds.GetSymbolAddr.Parse(text, out address);
        }
        catch (System.Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the name of the symbol that the specified address belongs to
    /// </summary>
    string FindSymbolByAddress(ulong address, out ulong symbolAddress, out bool doNotCache)
    {
        // Starts as "don't cache" so a failed command or an exception stores nothing and the next
        // request asks the debugger again.
        symbolAddress = 0;
        doNotCache = true;

        try
        {
            CommandResult result = ExecuteDoneFormatted(workarounds.FindSymbolByAddr.CommandFormat, address);
            if (result == null)
                return null;

            var text = string.Join(" ", result.ConsoleOutput.ToArray()).Replace('\n', ' ');
            // From here the reply counts as an answer: even a null name from Parse gets stored, so
            // an address without a symbol is asked about only once.
            doNotCache = false;
            // Parse gives the address's offset into the symbol; the symbol starts that much
            // before it.
            string name = workarounds.FindSymbolByAddr.Parse(address, text, out ulong offset);
            // Example: address 0x1010 with offset 0x10 gives symbolAddress 0x1000.
            symbolAddress = address - offset;
            return name;
        }
        catch (System.Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the name of the symbol that the specified address belongs to
    /// </summary>
    public string GetSymbolName(ulong address, out ulong symbolAddress)
    {
        // A cache hit skips the debugger; on a miss FindSymbolByAddress runs and its doNotCache
        // flag decides whether the answer is stored.
        return symbolCache.GetCachedSymbol(address, out symbolAddress, FindSymbolByAddress);
    }

    /// <summary>
    /// The symbol that the address belongs to, with the address's offset past its start; null
    /// (and offset 0) when no symbol holds it.
    /// </summary>
    public string FormatLocation(ulong address, out ulong offset)
    {
        string name = GetSymbolName(address, out ulong symbolAddress);
        // Example: address 0x1010 in a symbol starting at 0x1000 gives offset 0x10.
        offset = name == null ? 0 : address - symbolAddress;
        return name;
    }

    public virtual bool TryGetLineAddress(string file, int line, out ulong startAddress, out ulong endAddress)
    {
        // Both addresses are 0 when false comes back without parsing; the range itself comes from
        // the GetLineAddr parser.
        endAddress = (startAddress = 0);
        try
        {
            CommandResult result = ExecuteDoneFormatted(workarounds.GetLineAddr.CommandFormat, file, line);
            if (result == null)
                return false;

            var text = string.Join(" ", result.ConsoleOutput.ToArray()).Replace('\n', ' ');
            return workarounds.GetLineAddr.Parse(text, out startAddress, out endAddress);
        }
        catch (System.Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Cache-miss handler for GetFileAndLine; a failure returns the default location, which the
    /// cache stores like any other answer.
    /// </summary>
    RawSourceLocation LookupFileAndLine(ulong address)
    {
        try
        {
            CommandResult result = ExecuteDoneFormatted(workarounds.FindLineByAddr.CommandFormat, address);
            return ParseFileAndLine(result);
        }
        catch
        {
            return default(RawSourceLocation);
        }
    }

    /// <summary>
    /// Shared by the address lookup and ResolveLocation; the parsed file name is mapped to a full
    /// path when the source list knows it.
    /// </summary>
    RawSourceLocation ParseFileAndLine(CommandResult result)
    {
        if (result == null)
            return default(RawSourceLocation);

        var text = string.Join(" ", result.ConsoleOutput.ToArray()).Replace('\n', ' ');
        string file;
        int line;
        if (!workarounds.FindLineByAddr.Parse(text, out file, out line))
            return default(RawSourceLocation);
        // The first unknown name in an attach may trigger a source list load here.
        file = MapSourceFileName(file);
        return new RawSourceLocation(file, line);
    }

    public RawSourceLocation GetFileAndLine(ulong address)
    {
        return symbolCache.GetCachedLocation(address, LookupFileAndLine);
    }

    /// <summary>
    /// Tries the debugger's own resolution of the location text first, uncached; only an invalid
    /// result or an exception falls back to the cached lookup by address.
    /// </summary>
    public RawSourceLocation ResolveLocation(string location, ulong address)
    {
        try
        {
            CommandResult result = ExecuteDoneFormatted("info line " + location);
            var resolved = ParseFileAndLine(result);
            if (resolved.IsValid)
                return resolved;
        }
        catch
        {
        }

        return GetFileAndLine(address);
    }

    /// <summary>
    /// Retrieves the list of loaded modules
    /// </summary>
    public virtual List<SharedLibrary2> ListModules()
    {
        // Null on no reply or any exception; otherwise whatever the ListModules parser builds from
        // the raw console lines.
        try
        {
            var result = ExecuteDoneFormatted(workarounds.ListModules.ListCommand);
            if (result == null)
                return null;
            return workarounds.ListModules.Parse(result.ConsoleOutput.ToArray());
        }
        catch (System.Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds a level-0 frame from the caches: function name by symbol lookup, file and line by
    /// address lookup.
    /// </summary>
    public override GdbDebugger.StackFrame2 CreateFrame(ulong address)
    {
        ulong symbolAddress;
        var frame = new GdbDebugger.StackFrame2
        {
            Address = address, FunctionName = GetSymbolName(address, out symbolAddress), Level = 0,
        };
        var location = GetFileAndLine(address);
        frame.FullName = location.File.Path;
        frame.LineNumber = location.OneBasedLine;
        return frame;
    }

    /// <summary>
    /// Returns a parsed frame, a frame holding only FrameAddress from the $fp fallback, or null;
    /// any exception also gives null.
    /// </summary>
    public StackFrame2 GetFrame(int threadId, int frameLevel, bool resolveFunctionName = false, CommandOptions2 options = default(CommandOptions2))
    {
        try
        {
            // The frame-info template takes only a level, so the thread is selected first; in
            // single-threaded mode no switch is made.
            if (!Settings.ForceSingleThreadedMode)
                SwitchThread(ResponseSession.DebugThread.FromThreadId(threadId));

            CommandResult result = null;
            if (useFrameInfoCommand)
                result = ExecuteRawFormatted(options, workarounds.GetFrameInfo.CommandTemplate, frameLevel);

            // A failed or skipped frame-info command falls through to the MI evaluation of $fp.
            if (result != null && result.Succeeded)
            {
                StackFrame2 frame = workarounds.GetFrameInfo.Parse(result.ConsoleOutput);
                ulong symbolAddress;
                // The function name is looked up only on request, and only when the parser found a
                // symbol start.
                if (frame != null && frame.SymbolAddress != 0 && resolveFunctionName)
                    frame.FunctionName = GetSymbolName(frame.SymbolAddress, out symbolAddress);
                return frame;
            }

            // This MI command names thread and frame itself, so it does not depend on the switch
            // above.
            var response = ExecuteDoneCommand(string.Format("-data-evaluate-expression --thread {0} --frame {1} $fp", threadId, frameLevel), options);
            if (response != null && response.Results != null)
            {
                ulong framePointer = response.Results.GetULong("value");
                if (framePointer != 0)
                {
                    // A working $fp reply stops later calls from trying the frame-info template; a
                    // zero frame pointer leaves the template in use and returns null.
                    useFrameInfoCommand = false;
                    return new StackFrame2 { FrameAddress = framePointer };
                }
            }
        }
        catch
        {
        }

        return null;
    }

    public class StackFrame2
    {
        public ulong FrameAddress;
        public ulong Cfa;
        public ulong Ebp;
        public ulong Esp;
        public ulong ReturnAddress;
        public ulong SymbolAddress;
        public SymbolLocation[] Arguments;
        public FrameFlags Flags;
        public string FunctionName;

        /// <summary>
        /// Bytes between the lowest known stack pointer and the frame address. Example:
        /// FrameAddress 0x1000, Cfa 0xF00, Ebp 0, Esp 0xEF0 give StackStart 0xEF0 and FrameSize
        /// 0x110.
        /// </summary>
        public int FrameSize
        {
            get
            {
                if (FrameAddress <= StackStart || StackStart == 0)
                    return 0;
                return (int)(FrameAddress - StackStart);
            }
        }

        public ulong StackStart
        {
            get
            {
                // Subtracting 1 turns a zero into ulong.MaxValue so it never wins the minimum, and
                // adding 1 restores the winner, giving the smallest nonzero of the three; with all
                // three 0 the result wraps back to 0 in an unchecked context, which FrameSize
                // treats as unknown.
                return Math.Min(Math.Min(Cfa - 1, Ebp - 1), Esp - 1) + 1;
            }
        }

        public ulong Address
        {
            get { return FrameAddress; }
        }

        public override string ToString()
        {
            // Hex without leading zeros, e.g. "Frame at 0x7ffe10".
            return $"Frame at 0x{FrameAddress:x}";
        }

        public bool HasFlag(FrameFlags flag)
        {
            // True if any bit of flag is set; passing None always gives false.
            return (Flags & flag) != 0;
        }
    }

    /// <summary>
    /// Two bounded caches keyed by exact address; neither tracks age, so reaching the limit drops a
    /// whole map at once.
    /// </summary>
    class SymbolCache
    {
        Dictionary<ulong, RawSourceLocation> locations = new Dictionary<ulong, RawSourceLocation>();
        Dictionary<ulong, CacheEntry> symbols = new Dictionary<ulong, CacheEntry>();
        /// <summary>
        /// A map is cleared before a lookup when it holds more than this many entries, so it can
        /// reach 1025 entries before being emptied.
        /// </summary>
        const int MaxEntries = 1024;

        public void ClearCaches()
        {
            locations.Clear();
            symbols.Clear();
        }

        public RawSourceLocation GetCachedLocation(ulong address, Func<ulong, RawSourceLocation> lookup)
        {
            if (locations.Count > MaxEntries)
                locations.Clear();

            RawSourceLocation location;
            if (!locations.TryGetValue(address, out location))
                locations[address] = location = lookup(address);
            return location;
        }

        /// <summary>
        /// Resolver contract: the name and symbol start for an address, plus whether that answer
        /// may be stored.
        /// </summary>
        public delegate string SymbolResolver(ulong address, out ulong symbolAddress, out bool doNotCache);

        public string GetCachedSymbol(ulong address, out ulong symbolAddress, SymbolResolver resolver)
        {
            if (symbols.Count > MaxEntries)
                symbols.Clear();

            CacheEntry entry;
            // On a miss, entry starts as the default (null name, address 0) and the resolver fills
            // both fields.
            if (!symbols.TryGetValue(address, out entry))
            {
                bool doNotCache;
                entry.Name = resolver(address, out entry.SymbolAddress, out doNotCache);
                // Answers flagged doNotCache are returned this once without being stored.
                if (!doNotCache)
                    symbols[address] = entry;
            }
            symbolAddress = entry.SymbolAddress;
            return entry.Name;
        }

        public void AddLocation(string file, int line, ulong address)
        {
            // Add methods overwrite any cached entry for the address, locking the map they write.
            lock (locations)
                locations[address] = new RawSourceLocation(file, line);
        }

        public void AddSymbol(ulong address, string name, uint symbolAddress)
        {
            lock (symbols)
                symbols[address] = new CacheEntry
                {
                    Name = name,
                    SymbolAddress = symbolAddress,
                };
        }

        struct CacheEntry
        {
            public string Name;
            public ulong SymbolAddress;
        }
    }

    public struct SymbolLocation
    {
        public string Name2;
        public ulong Address;

        public override string ToString()
        {
            // Address padded to at least eight hex digits, e.g. "buf at 0x0000f000".
            return $"{Name2} at 0x{Address:x8}";
        }
    }

    /// <summary>
    /// Implicit numbering gives None 0, Inline 1 and Outermost 2, each a separate bit for HasFlag;
    /// a fourth implicit member would get 3, which is Inline and Outermost together.
    /// </summary>
    [Flags]
    public enum FrameFlags
    {
        None,
        Inline,
        Outermost,
    }

    public struct SignalInfo
    {
        public string Name;
        public string Description;
        public bool? Stop;
        public bool? Print;
        public bool? Pass;

        public override string ToString()
        {
            return $"{Name}: stop = {Stop}, print = {Print}, pass = {Pass}";
        }
        /// <summary>
        /// Each of Stop, Print and Pass is taken from change when change has a value that differs.
        /// Otherwise a pending change keeps its own value while a non-pending one drops it to null.
        /// The result tells whether any field was taken.
        /// </summary>
        public bool MergeWith(SignalInfo change, bool selfIsPendingChange)
        {
            bool modified = false;
            // Example: self Stop=true and change Stop=false give Stop=false and a true result;
            // with change Stop=true or null, a pending self keeps true but a non-pending self gets
            // null.
            if (change.Stop.HasValue && change.Stop != Stop)
            {
                Stop = change.Stop;
                modified = true;
            }
            else if (!selfIsPendingChange)
                Stop = null;

            if (change.Print.HasValue && change.Print != Print)
            {
                Print = change.Print;
                modified = true;
            }
            else if (!selfIsPendingChange)
                Print = null;

            if (change.Pass.HasValue && change.Pass != Pass)
            {
                Pass = change.Pass;
                modified = true;
            }
            else if (!selfIsPendingChange)
                Pass = null;

            return modified;
        }
    }

    /// <summary>
    /// Executes the specified GDB command ('handle' or 'process handle') to modify breakpoint/print behavior of the specified signal
    /// </summary>
    internal bool SetSignalHandling(string signal, bool? stop, bool? print, bool? pass)
    {
        // Example: SIGINT with stop=true, print=false and pass=null gives "handle SIGINT stop
        // noprint" for GDB and "process handle -s true -n false SIGINT" for LLDB; null options are
        // left out entirely.
        string command;
        if (!VersionInfo.IsLldb)
        {
            command = "handle " + signal;
            if (stop.HasValue)
                command += stop.Value ? " stop" : " nostop";
            if (print.HasValue)
                command += print.Value ? " print" : " noprint";
            if (pass.HasValue)
                command += pass.Value ? " pass" : " nopass";
        }
        else
        {
            command = "process handle";
            if (stop.HasValue)
                command += " -s " + (stop.Value ? "true" : "false");
            if (print.HasValue)
                command += " -n " + (print.Value ? "true" : "false");
            if (pass.HasValue)
                command += " -p " + (pass.Value ? "true" : "false");
            command += " " + signal;
        }
        var result = ExecuteCommandFormat(command);
        // True only when a reply arrived and it succeeded.
        return result != null && result.Succeeded;
    }

    protected SignalInfo[] GetSignalInfos()
    {
        try
        {
            var result = ExecuteDoneFormatted(workarounds.InfoSignals.ListCommand);
            if (result != null)
                return workarounds.InfoSignals.Parse(result.ConsoleOutput);
        }
        catch
        {
        }
        // Never null: an empty array stands for no reply or an exception.
        return new SignalInfo[0];
    }

    /// <summary>
    /// Runs the catchpoint command for the event and returns the number in the first group of the
    /// first matching reply line; -1 when nothing matches, no reply arrives or anything throws, a
    /// non-numeric group included.
    /// </summary>
    protected int HasRegister(string eventName)
    {
        try
        {
            CommandResult result = ExecuteDoneFormatted(workarounds.CreateCatchpoint.Command, eventName);
            if (result == null)
                return -1;

            foreach (var line in result.ConsoleOutput)
            {
                var match = workarounds.CreateCatchpoint.ReplyTemplate.Match(line);
                if (match.Success)
                    return int.Parse(match.Groups[1].ToString());
            }
        }
        catch
        {
        }

        return -1;
    }

    /// <summary>
    /// Finds where a type of exactly this name is declared, using an anchored type regex; null when
    /// there is no reply or no match, never an empty array.
    /// </summary>
    public RawSourceLocation[] FindTypeLocations(string typeName)
    {
        CommandResult result = ExecuteDoneFormatted("info types ^" + typeName + "$");
        if (result == null || result.ConsoleOutput == null)
            return null;

        List<RawSourceLocation> locations = new List<RawSourceLocation>();
        string currentFile = null;
        // The reply is read as a small state machine: a line "File" makes the next non-empty line
        // the current file, and numbered lines after it become locations.
        bool expectFileName = false;

        foreach (var line in result.ConsoleOutput.Select(l => l.Trim()))
        {
            if (!line.IsNullOrEmpty())
            {
                if (line == "File")
                    expectFileName = true;
                else if (expectFileName)
                {
                    currentFile = line;
                    if (currentFile.EndsWith(":"))
                        currentFile = currentFile.Substring(0, currentFile.Length - 1);
                    expectFileName = false;
                }
                else if (currentFile != null && char.IsDigit(line[0]))
                {
                    int colon = line.IndexOf(':');
                    int lineNumber;
                    if (colon > 0 && int.TryParse(line.Substring(0, colon), out lineNumber))
                        locations.Add(new RawSourceLocation(currentFile, lineNumber));
                }
            }
        }
        if (locations.Count > 0)
            return locations.ToArray();
        return null;
    }

    /// <summary>
    /// Null when the database has no typedef command, no reply arrives, no line matches or anything
    /// throws; otherwise the configured group with trailing '{' and spaces removed, so "struct foo
    /// {" becomes "struct foo".
    /// </summary>
    public string ResolveTypedefName(string typeName)
    {
        try
        {
            if (workarounds.ResolveTypedef.Command == null)
                return null;
            var result = ExecuteFormattedValue(workarounds.ResolveTypedef.Command, typeName);
            if (result == null)
                return null;
            foreach (var line in result.ConsoleOutput)
            {
                var match = workarounds.ResolveTypedef.ReplyTemplate.Match(line);
                if (match.Success)
                    return match.Groups[workarounds.ResolveTypedef.idxResultGroupNumber].Value.TrimEnd('{').Trim();
            }
        }
        catch
        {

        }
        return null;
    }

    Dictionary<string, string> resolvedTypedefs = new Dictionary<string, string>();
    public string GetResolvedTypedef(string typeName)
    {
        return resolvedTypedefs.GetOrInsert(typeName, ResolveTypedefName);
    }

    public struct SectionComparison
    {
        public string SectionName;
        public bool Matches;

        public override string ToString()
        {
            if (Matches)
                return $"{SectionName} : match";
            else
                return $"{SectionName} : mismatch";
        }
    }

    /// <summary>
    /// Null when no command is configured, no reply arrives or anything throws; an empty array when
    /// the command ran but no line matched. A section counts as matching only when its status group
    /// equals MatchStatus exactly.
    /// </summary>
    public SectionComparison[] CompareSections()
    {
        try
        {
            if (workarounds.CompareSections.Command == null)
                return null;
            var result = ExecuteDoneFormatted(workarounds.CompareSections.Command);
            if (result == null)
                return null;
            var comparisons = new List<SectionComparison>();
            foreach (var line in result.ConsoleOutput)
            {
                var match = workarounds.CompareSections.SectionLineRegex.Match(line.Trim());
                if (match.Success)
                    comparisons.Add(new SectionComparison
                    {
                        SectionName = match.Groups[workarounds.CompareSections.idxSectionName].Value,
                        Matches = match.Groups[workarounds.CompareSections.idxStatus].Value == workarounds.CompareSections.MatchStatus,
                    });
            }
            return comparisons.ToArray();
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Removes the quoted element right before a "' &lt;repeats N times&gt;" marker, the marker,
    /// and the commas and spaces before the element, but only when no double quote follows the
    /// marker. Example: "12, 'a' &lt;repeats 3 times&gt;" becomes "12".
    /// </summary>
    public static void StripRepeats(ref string value)
    {
        if (value == null)
            return;

        var repeatsIndex = value.IndexOf("' <repeats");
        if (repeatsIndex != -1 && value.IndexOf('\"', repeatsIndex) == -1)
        {
            var tailIndex = value.IndexOf("times>", repeatsIndex);
            if (tailIndex > 0)
            {
                // 6 is the length of "times>", so tailIndex now points just past the marker.
                tailIndex += 6;
                // end starts one before the element's opening quote and backs over spaces and
                // commas; end 0 or below leaves value unchanged, so a string that would start with
                // the element is kept whole.
                var end = value.LastIndexOf('\'', repeatsIndex - 1) - 1;
                while (end > 0 && (value[end] == ' ' || value[end] == ','))
                    end--;

                if (end > 0)
                    value = value.Substring(0, end + 1) + value.Substring(tailIndex);
            }
        }
    }

    public struct InferiorInfo
    {
        public int Number;
        public bool IsDefault;
        public int Pid;

        public override string ToString()
        {
            return string.Format("[PID={0}]", Pid);
        }
    }

    /// <summary>
    /// One entry per trimmed line matching the configured regex; IsDefault is set when the marker
    /// group is "*". Null when no command is configured or no reply arrives.
    /// </summary>
    public InferiorInfo[] GetThreadIds()
    {
        if (workarounds.QueryInferiors.Command == null)
            return null;
        var result = ExecuteDoneFormatted(workarounds.QueryInferiors.Command);
        if (result == null)
            return null;

        List<InferiorInfo> inferiors = new List<InferiorInfo>();
        foreach (var line in result.ConsoleOutput)
        {
            var match = workarounds.QueryInferiors.LineRegex.Match(line.Trim());
            if (match.Success)
            {
                inferiors.Add(new InferiorInfo
                {
                    IsDefault = match.Groups[workarounds.QueryInferiors.idxIsDefault].Value == "*",
                    Number = int.Parse(match.Groups[workarounds.QueryInferiors.idxNumber].Value),
                    Pid = int.Parse(match.Groups[workarounds.QueryInferiors.idxPID].Value),
                });
            }
        }
        return inferiors.ToArray();
    }

    /// <summary>
    /// Tries each configured command in order and returns the first parse holding at least one
    /// section across all files; null otherwise.
    /// </summary>
    public SourceFileSection[] GetInfoSections()
    {
        if (workarounds.InfoSections.Commands == null)
            return null;
        foreach (var command in workarounds.InfoSections.Commands)
        {
            var result = ExecuteDoneFormatted(command);
            if (result != null)
            {
                SourceFileSection[] sections = ParseSections(result);
                if (sections.EnsureNotNull().Select(s => s.Sections?.Length ?? 0).Sum() > 0)
                    return sections;
            }
        }
        return null;
    }

    /// <summary>
    /// Both regexes are tried on each line: a file header closes the previous file and starts a new
    /// one, and section lines collect under the current file. Files without sections are dropped,
    /// and sections seen before any header are discarded.
    /// </summary>
    SourceFileSection[] ParseSections(CommandResult result)
    {
        List<SourceFileSection> files = new List<SourceFileSection>();
        string currentFile = null;
        List<ElfSection> sections = new List<ElfSection>();
        foreach (var line in result.ConsoleOutput)
        {
            var match = workarounds.InfoSections.FileRegex.Match(line.Trim());
            if (match.Success)
            {
                if (currentFile != null && sections.Count > 0)
                {
                    files.Add(new SourceFileSection
                    {
                        File = currentFile,
                        Sections = sections.ToArray(),
                    });
                }
                sections.Clear();
                string filePath = match.Groups[workarounds.InfoSections.idxFilePath].Value;

                // When FileNameRegex matches, its first group replaces the captured path.
                var fileNameMatch = workarounds.InfoSections.FileNameRegex.Match(filePath);
                if (fileNameMatch.Success)
                    filePath = fileNameMatch.Groups[1].Value;

                currentFile = filePath;
            }
            match = workarounds.InfoSections.SectionRegex.Match(line.Trim());
            if (match.Success)
            {
                // The address group must hold bare hex digits, since AllowHexSpecifier rejects a
                // "0x" prefix and Parse would throw.
                sections.Add(new ElfSection(
                    match.Groups[workarounds.InfoSections.idxSectionName].Value,
                    ulong.Parse(match.Groups[workarounds.InfoSections.idxSectionAddress].Value, NumberStyles.AllowHexSpecifier)));
            }
        }
        // The last file has no header after it, so it is closed here.
        if (currentFile != null && sections.Count > 0)
        {
            files.Add(new SourceFileSection
            {
                File = currentFile,
                Sections = sections.ToArray(),
            });
        }
        return files.ToArray();
    }
}
