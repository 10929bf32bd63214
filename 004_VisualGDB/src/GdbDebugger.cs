/*
 * Drives a GDB/MI or LLDB-MI session through the ResponseSession base and turns MI result tuples
 * into stack frames, thread lists and register values. Frame listing falls back from a full list
 * to one-frame-at-a-time requests and then to a synthesized frame at the program counter, and
 * argument lists are matched to frames by index and level. Three pieces of state persist between
 * calls: the register name table, loaded lazily and dropped on reset; the thread list, cached
 * until the target stops or state is cleared; and a first-stop flag armed by Attach and consumed
 * by the next stop. Function names reach NameDemangler still mangled, because session start turns
 * GDB's own demangling off.
 */
using static MiOutput;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

public abstract class GdbDebugger : ResponseSession
{
    /// <summary>
    /// Names keeps the order returned by -data-list-register-names, so an index equals the MI
    /// register number; Indices maps a name back to that number.
    /// </summary>
    class RegisterNameTable
    {
        public string[] Names;
        public Dictionary<string, int> Indices = new Dictionary<string, int>();
    }
    /// <summary>
    /// Null until LoadRegisterNames succeeds, and set back to null by OnReset so the next register
    /// call reloads the table.
    /// </summary>
    RegisterNameTable registerNames;
    /// <summary>
    /// Set only by LoadRegisterNames, from the loaded names; stays Unknown before that.
    /// </summary>
    RegisterSet registerSet;
    /// <summary>
    /// Kept as an int so Interlocked.Exchange in OnTargetStopped can read and clear it in one
    /// atomic step; 1 means the next stop is the first stop after an attach.
    /// </summary>
    int firstStopPending;
    /// <summary>
    /// Result of QueryThreads, reused by GetThreads; cleared on every stop and every state clear so
    /// the next call queries again.
    /// </summary>
    IEnumerable<ThreadInfo> cachedThreads;
    /// <summary>
    /// Passed one by one to ExecuteUserInput by Shutdown, after the break-in and before the exit
    /// action.
    /// </summary>
    public string[] ExitCommands;
    public abstract StackFrame2 CreateFrame(ulong address);
    /// <summary>
    /// ListStackFrames uses this as its last fallback; a result of 0 is taken to mean there is no
    /// frame at all.
    /// </summary>
    internal abstract ulong GetProgramCounter(DebugThread thread);
    /// <summary>
    /// Called by ParseFrames with the frame's "from" or "shlibname" value, which may be null.
    /// </summary>
    public abstract SharedLibrary2 FindLibraryByName(string name);
    public abstract SharedLibrary2 FindLibraryByAddress(ulong address);
    public abstract string FormatAddress(ulong address, int width = 0);
    /// <summary>
    /// BuildRegisterSet returns only Unknown or ArmCore; Extended is not produced anywhere in this
    /// class.
    /// </summary>
    public enum RegisterSet
    {
        Unknown = 0,
        ArmCore = 1,
        Extended = 2,
    }
    /// <summary>
    /// The address range is half-open, running from BaseAddress up to but not including EndAddress.
    /// </summary>
    public class SharedLibrary2 : VisualGDBExtensibility.IDebugModule
    {
        public string Name;
        public string Path;
        public string SymbolPath;
        public ulong BaseAddress;
        public ulong Size;
        public bool IsLoaded;
        public string LoadedFrom;
        public object Tag { get; set; }
        public ulong EndAddress => BaseAddress + Size;
        /// <summary>
        /// Prefers Path, then Name, then the empty string; for example, a Path of "/lib/libc.so.6"
        /// gives "libc.so.6".
        /// </summary>
        public string ShortName => System.IO.Path.GetFileName(Path ?? Name ?? "");
        public ulong StartAddress => BaseAddress;
        /// <summary>
        /// For a base of 0x1000 and a size of 0x200, 0x11ff is inside the range and 0x1200 is not.
        /// </summary>
        public bool Contains(ulong address) { return address >= BaseAddress && address < EndAddress; }
        public override string ToString() { return string.Format("{0} at 0x{1:x}", Name, BaseAddress); }
    }
    /// <summary>
    /// Step maps each value to one MI exec command; any other value makes Step return false.
    /// </summary>
    public enum StepKind
    {
        Next = 0,
        NextInstruction = 1,
        Finish = 2,
        StepInto = 3,
        StepInstruction = 4,
    }
    /// <summary>
    /// Filled by ParseFrames; Level and LineNumber are -1 when the tuple lacks them, and
    /// FunctionName is null when the debugger reported "??".
    /// </summary>
    public class StackFrame2
    {
        public int Level;
        public ulong Address;
        public string FunctionName;
        public string FullName;
        public int LineNumber;
        public string FromLibrary;
        public SharedLibrary2 Library;

        public class FrameArgument
        {
            public string Name;
            public string Value;
        }
        public List<FrameArgument> Arguments;
        /// <summary>
        /// Without a function name the address is padded to 8 hex digits, so 0x1a2b prints as
        /// "0x00001a2b".
        /// </summary>
        public override string ToString()
        {
            if (this.FunctionName != null)
                return this.FunctionName;
            else
                return string.Format("0x{0:x8}", this.Address);
        }
    }
    /// <summary>
    /// Filled by QueryThreads; which fields are set depends on whether the mapper path, the
    /// thread-ids path or the threads path built the entry.
    /// </summary>
    public class ThreadInfo
    {
        public int Id;
        public string TargetId;
        public string Location;
        public string State;
        public string ThreadName;
        public string Details;
    }

    protected GdbDebugger(RegexPatterns patterns, GDBController.GDBSettings settings) : base(patterns, settings) { }
    public RegisterSet RegisterSetKind { get { return registerSet; } }
    public virtual bool Run(out string error) { return ExecuteCommandQuiet("-exec-run", false, out error); }
    protected virtual void OnAttached()
    {
    }
    /// <summary>
    /// The flag is armed before the attach command is sent, so a stop that arrives while attaching
    /// is still recognised. If the command fails the flag is cleared, so a later unrelated stop is
    /// not mistaken for the first one. OnAttached runs only after a successful attach.
    /// </summary>
    public bool Attach(int processId, out string error, bool handleFirstStop = false)
    {
        if (handleFirstStop)
            firstStopPending = 1;
        if (!ExecuteCommandQuiet(("-target-attach " + processId).ToString(), false, out error))
        {
            firstStopPending = 0;
            return false;
        }
        OnAttached();
        return true;
    }
    /// <summary>
    /// Selects frame 0 first so the step acts on the innermost frame. If that command gives no
    /// result at all, the method returns false and error stays null. A threadId of -1, or
    /// single-threaded mode, leaves the current thread in place. Otherwise LLDB gets a --thread
    /// suffix on the command, while GDB has the thread switched beforehand.
    /// </summary>
    public virtual bool Step(StepKind kind, int threadId, bool ignoreFailure, out string error)
    {
        error = null;
        CommandResult selectResult = ExecuteMi("-stack-select-frame 0", default(CommandOptions2));
        if (selectResult == null)
            return false;
        if (!selectResult.Succeeded)
        {
            error = selectResult.ErrorMessage;
            return false;
        }
        string threadSuffix = "";
        if (!this.Settings.ForceSingleThreadedMode && threadId != -1)
        {
            if (this.VersionInfo.IsLldb)
                threadSuffix = string.Format(" --thread {0}", threadId);
            else
                SwitchThread(DebugThread.FromThreadId(threadId));
        }
        bool succeeded;
        switch (kind)
        {
            case StepKind.Next:
                succeeded = this.ExecuteCommandQuiet("-exec-next" + threadSuffix, true, out error);
                break;
            case StepKind.NextInstruction:
                succeeded = this.ExecuteCommandQuiet("-exec-next-instruction" + threadSuffix, true, out error);
                break;
            case StepKind.Finish:
                succeeded = this.ExecuteCommandQuiet("-exec-finish" + threadSuffix, true, out error);
                break;
            case StepKind.StepInto:
                succeeded = this.ExecuteCommandQuiet("-exec-step" + threadSuffix, true, out error);
                break;
            case StepKind.StepInstruction:
                succeeded = this.ExecuteCommandQuiet("-exec-step-instruction" + threadSuffix, true, out error);
                break;
            // An unknown kind returns false without sending any command, and error stays null.
            default:
                return false;
        }
        // With ignoreFailure set, a failed step still returns true, but error keeps the failure
        // message.
        if (!succeeded & ignoreFailure)
            return true;
        return succeeded;
    }
    /// <summary>
    /// Leaves name unchanged when it is null, when no demangler is available, or when demangling
    /// returns null.
    /// </summary>
    void DemangleInPlace(ref string name)
    {
        if (name == null || demangler == null)
            return;
        string demangled = demangler.Demangle(name);
        if (demangled != null)
            name = demangled;
    }
    /// <summary>
    /// Null when NameDemangler.Create fails its self-test; in that case names keep their mangled
    /// form.
    /// </summary>
    NameDemangler demangler = NameDemangler.Create();
    public virtual StackFrame2[] GetStackFrames(int threadId, bool listArguments, bool withValues, int count = -1, int firstFrame = 0, CommandOptions2 options = default(CommandOptions2))
    {
        return GetStackFramesForSelector(DebugThread.FromThreadId(threadId), listArguments, withValues, count, firstFrame, options);
    }
    public virtual StackFrame2[] GetStackFramesForThread(RegisterRef threadRef, bool listArguments, bool withValues, int count = -1, int firstFrame = 0, CommandOptions2 options = default(CommandOptions2))
    {
        return GetStackFramesForSelector(DebugThread.FromThreadRef(threadRef), listArguments, withValues, count, firstFrame, options);
    }
    /// <summary>
    /// Hook that GetStackFramesForSelector calls only with a non-null array.
    /// </summary>
    protected virtual void OnFramesLoaded(StackFrame2[] frames)
    {
    }
    public StackFrame2[] GetStackFramesForSelector(DebugThread thread, bool listArguments, bool withValues, int count = -1, int firstFrame = 0, CommandOptions2 options = default(CommandOptions2))
    {
        StackFrame2[] frames = ListStackFrames(thread, listArguments, withValues, count, firstFrame, options);
        if (frames != null)
            this.OnFramesLoaded(frames);
        return frames;
    }
    /// <summary>
    /// A range is requested only when count or firstFrame is given, and a missing count means 100
    /// frames; for example, firstFrame 5 sends "-stack-list-frames 5 104". The fallbacks used when
    /// nothing comes back apply only when firstFrame is 0. When firstFrame is nonzero and the
    /// listing fails, frames stays null and ParseFrames returns null.
    /// </summary>
    StackFrame2[] ListStackFrames(DebugThread thread, bool listArguments, bool withValues, int count = -1, int firstFrame = 0, CommandOptions2 options = default(CommandOptions2))
    {
        MiResponse response;
        if (count != -1 || firstFrame != 0)
        {
            if (count == -1)
                count = 100;
            response = this.ExecuteFrameCommand(string.Format("-stack-list-frames {0} {1}", firstFrame, firstFrame + count - 1), thread, -1, false, false, options);
        }
        else
        {
            response = this.ExecuteFrameCommand("-stack-list-frames", thread, -1, false, false, options);
        }
        List<MiInstruction> frames = null;
        bool listedOneByOne = false;
        // If there is no response, frames stays null and is treated the same as an empty list
        // below.
        if (response?.Results != null)
            frames = response.Results.GetResultList("stack");
        int level;
        List<MiInstruction> singleFrame;
        ulong programCounter;
        StackFrame2 frame;
        if (firstFrame == 0)
        {
            if (frames.IsNullOrEmpty())
            {
                listedOneByOne = true;
                frames = new List<MiInstruction>();
                // Stops at the first level that returns nothing, so this collects an unbroken run
                // of at most 100 frames starting at level 0.
                for (level = 0; level < 100; level++)
                {
                    response = this.ExecuteFrameCommand(string.Format("-stack-list-frames {0} {1}", level, level), thread, -1, false, false, options);
                    if (response == null || response.Results == null)
                        break;
                    singleFrame = response.Results.GetResultList("stack");
                    if (singleFrame == null)
                        break;
                    frames.AddRange(singleFrame);
                }
            }
            if (frames.IsNullOrEmpty())
            {
                // Synthesizes a single frame at the program counter when no listing worked.
                programCounter = this.GetProgramCounter(thread);
                if (programCounter == 0)
                    return null;
                frame = this.CreateFrame(programCounter);
                if (frame == null)
                    return null;
                return new StackFrame2[] { frame };
            }
        }
        List<MiInstruction> arguments = new List<MiInstruction>();
        if (frames?.Count > 0 && (listArguments | withValues))
        {
            // The MI print-values argument: 1 lists argument values, 0 lists names only.
            int printValues = withValues ? 1 : 0;
            // An explicit range keeps the argument list aligned with the frames actually gathered;
            // for example, 7 frames from level 0 send "-stack-list-arguments 1 0 6".
            if (listedOneByOne || firstFrame != 0 || count != -1)
            {
                response = this.ExecuteFrameCommand(string.Format("-stack-list-arguments {0} {1} {2}", printValues, firstFrame, firstFrame + frames.Count - 1), thread, -1, false, false, options);
            }
            else
            {
                response = this.ExecuteFrameCommand(string.Format("-stack-list-arguments {0}", printValues), thread, -1, false, false, options);
            }
            // Only a "done" record is used; otherwise arguments stays empty and the frames get no
            // Arguments.
            if (response != null && response.RecordClass == "done" && response.Results != null)
                arguments = response.Results.GetResultList("stack-args");
        }
        return this.ParseFrames(frames, arguments);
    }
    /// <summary>
    /// Parses the "stack" list of a command result that has already completed, without argument
    /// lists.
    /// </summary>
    public StackFrame2[] GetFramesFromResult(CommandResult result)
    {
        if (result == null)
            return null;
        var response = this.ParseResult(result, true, false);
        if (response == null)
            return null;
        return this.ParseFrames(response?.Results.GetResultList("stack"), null);
    }
    /// <summary>
    /// Wraps a lone frame tuple as an unnamed list entry so ParseFrames can be reused; the empty
    /// argument list means Arguments stays null.
    /// </summary>
    internal StackFrame2 GetFrameFromValue(MiValue value)
    {
        if (value == null)
            return null;
        StackFrame2[] frames = this.ParseFrames(new List<MiInstruction> { new MiInstruction("", value) }, new List<MiInstruction>());
        if (frames == null || frames.Length == 0)
            return null;
        return frames[0];
    }
    /// <summary>
    /// The result array has the same length as frames. Entries that are null or not tuples leave
    /// null slots, so callers can see null elements. Arguments are paired with frames by index and
    /// accepted only when their level matches the frame's level.
    /// </summary>
    StackFrame2[] ParseFrames(List<MiInstruction> frames, List<MiInstruction> arguments)
    {
        if (frames == null)
            return null;
        StackFrame2[] result = new StackFrame2[frames.Count];
        for (int index = 0; index < frames.Count; index++)
        {
            MiInstruction entry = frames[index];
            if (entry == null)
                continue;
            MiTuple tuple = entry.Value as MiTuple;
            if (tuple == null)
                continue;
            result[index] = new StackFrame2();
            result[index].Level = tuple.GetInt("level", -1);
            result[index].Address = tuple.GetULong("addr");
            result[index].FunctionName = tuple.GetString("func");
            // "??" marks an unknown function; nulling it makes ToString show the address instead.
            if (result[index].FunctionName == "??")
                result[index].FunctionName = null;
            DemangleInPlace(ref result[index].FunctionName);
            result[index].FullName = tuple.GetString("fullname");
            // Without a fullname the path is built as dir + "/" + file; when dir is missing, file
            // alone is used, and that may itself be null.
            if (result[index].FullName == null)
            {
                string file = tuple.GetString("file");
                string dir = tuple.GetString("dir");
                if (dir == null)
                    result[index].FullName = file;
                else
                    result[index].FullName = dir + "/" + file;
            }
            result[index].LineNumber = tuple.GetInt("line", -1);
            result[index].FromLibrary = tuple.GetString("from");
            // Some responses name the library "shlibname" instead of "from".
            if (result[index].FromLibrary == null)
                result[index].FromLibrary = tuple.GetString("shlibname");
            result[index].Library = this.FindLibraryByName(result[index].FromLibrary);
            if (arguments == null || index >= arguments.Count)
                continue;
            MiTuple argumentTuple = arguments[index].Value as MiTuple;
            // The level check skips argument entries that do not line up with this frame.
            if (argumentTuple == null || argumentTuple.GetInt("level", -1) != result[index].Level)
                continue;
            IEnumerable<MiValue> argumentValues = argumentTuple.GetList("args");
            if (argumentValues == null)
                continue;
            result[index].Arguments = new List<StackFrame2.FrameArgument>();
            foreach (MiValue argumentValue in argumentValues)
            {
                MiTuple argument = argumentValue as MiTuple;
                if (argument == null)
                    continue;
                result[index].Arguments.Add(new StackFrame2.FrameArgument { Name = argument.GetString("name"), Value = argument.GetString("value") });
            }
        }
        return result;
    }
    /// <summary>
    /// Intel disassembly is set for both debuggers. Demangling is turned off only on GDB, so names
    /// arrive mangled and DemangleInPlace can handle them.
    /// </summary>
    protected override void OnSessionStarted()
    {
        base.OnSessionStarted();
        this.ExecuteMi("-gdb-set disassembly-flavor intel", default(CommandOptions2));
        if (!this.VersionInfo.IsLldb)
            this.ExecuteMi("-gdb-set print demangle off", default(CommandOptions2));
    }
    /// <summary>
    /// Runs at most once per reset. If the command gives no response, registerNames stays null and
    /// the next call tries again. A response with no name list still produces an empty table, which
    /// counts as loaded and gives an Unknown register set.
    /// </summary>
    public void LoadRegisterNames()
    {
        if (registerNames != null)
            return;
        MiResponse response = this.ExecuteDoneCommand("-data-list-register-names");
        if (response != null)
        {
            IEnumerable<MiValue> values = response.Results.GetList("register-names");
            List<string> names = new List<string>();
            if (values != null)
                foreach (MiValue value in values)
                {
                    names.Add(value.AsString());
                };
            RegisterNameTable table = new RegisterNameTable { Names = names.ToArray() };
            table.Indices.Clear();
            for (int index = 0; index < table.Names.Length; index++)
                table.Indices[table.Names[index]] = index;
            this.registerNames = table;
            this.registerSet = GdbDebugger.BuildRegisterSet(table.Names);
        }
    }
    protected internal override void OnReset()
    {
        base.OnReset();
        this.registerNames = null;
    }
    /// <summary>
    /// Needs sp, lr and pc plus every register from r0 to r12; extra registers make no difference.
    /// For example, names r0–r12, sp, lr and pc give ArmCore, while the same list without r7 gives
    /// Unknown.
    /// </summary>
    protected static RegisterSet BuildRegisterSet(string[] names)
    {
        if (names == null || names.Length < 1)
            return RegisterSet.Unknown;
        Dictionary<string, bool> present = new Dictionary<string, bool>();
        {
            foreach (string name in names)
                present[name] = true;
            bool isArm = present.ContainsKey("sp") && present.ContainsKey("lr") && present.ContainsKey("pc");
            if (!isArm)
                return RegisterSet.Unknown;
            for (int index = 0; index <= 12; index++)
                isArm &= present.ContainsKey(string.Format("r{0}", index.ToString()));
            if (isArm)
                return RegisterSet.ArmCore;
            return RegisterSet.Unknown;
        }
    }
    /// <summary>
    /// Triggers the lazy load first, so the answer is false only when loading failed or the name is
    /// absent.
    /// </summary>
    public bool HasRegister(string name)
    {
        this.LoadRegisterNames();
        return this.registerNames != null && this.registerNames.Indices.ContainsKey(name);
    }
    public List<KeyValuePair<string, string>> GetRegisterValuesForThread(int threadId, int frameLevel, int radix)
    { return ReadRegisterValues(DebugThread.FromThreadId(threadId), frameLevel, radix); }
    public List<KeyValuePair<string, string>> GetRegisterValuesForThreadId(RegisterRef threadRef, int frameLevel, int radix)
    { return ReadRegisterValues(DebugThread.FromThreadRef(threadRef), frameLevel, radix); }
    /// <summary>
    /// The raw-format setting overrides radix. Otherwise 10 selects "d", and 16 or any other value
    /// gives "x"; for example, radix 8 still shows hex. Register numbers are turned back into names
    /// through the loaded table.
    /// </summary>
    internal List<KeyValuePair<string, string>> ReadRegisterValues(DebugThread thread, int frameLevel, int radix)
    {
        this.LoadRegisterNames();
        if (registerNames == null)
            return null;
        string format = "x";
        if (this.Settings.ExamineRegistersInRawFormat)
            format = "r";
        else
            switch (radix)
            {
                case 10:
                    format = "d";
                    break;
                case 16:
                    format = "x";
                    break;
            }
        MiResponse response = this.ExecuteFrameCommand("-data-list-register-values " + format, thread, frameLevel, false, false, default(CommandOptions2));
        if (response == null)
            return null;
        IEnumerable<MiValue> values = response.Results.GetList("register-values");
        if (values == null)
            return null;
        List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();
        foreach (MiValue value in values)
        {
            MiTuple tuple = value as MiTuple;
            if (tuple == null)
                continue;
            // A missing number defaults to int.MaxValue, so it fails the bounds check and the
            // entry is skipped.
            int number = tuple.GetInt("number", int.MaxValue);
            if (number >= this.registerNames.Names.Length)
                continue;
            string text = tuple.GetString("value");
            if (text == null)
                continue;
            result.Add(new KeyValuePair<string, string>(this.registerNames.Names[number], text));
        }
        return result;
    }
    /// <summary>
    /// Keeps only "thread-id" entries whose text parses as an int. Returns null when the command
    /// fails or the response has no thread-ids list.
    /// </summary>
    public List<int> GetThreadIds()
    {
        MiResponse response = this.ExecuteDoneCommand("-thread-list-ids", default(CommandOptions2));
        if (response == null)
            return null;
        System.Collections.Generic.List<MiInstruction> entries = response.Results.GetResultList("thread-ids");
        if (entries == null)
            return null;
        List<int> ids = new List<int>();
        foreach (MiInstruction entry in entries)
        {
            if (entry.Name != "thread-id")
                continue;
            string text = entry.Value.AsString();
            int id;
            if (text != null && int.TryParse(text, out id))
                ids.Add(id);
        }
        return ids;
    }
    /// <summary>
    /// Example results: "main" with library libfoo gives "libfoo!main"; a function that already
    /// contains "!" is returned unchanged; no function, with base 0x400000 and address 0x401234,
    /// gives "libfoo+0x1234"; no function, no library and address 0 gives null.
    /// </summary>
    public string FormatLocation(ulong address, string function, SharedLibrary2 library)
    {
        if (function != null)
        {
            if (library == null || function.Contains("!"))
                return function;
            return string.Format("{0}!{1}", library.Name, function);
        }
        else if (library != null)
        {
            ulong offset = address - library.BaseAddress;
            return string.Format("{0}+0x{1:x}", library.Name, offset);
        }
        else if (address == 0)
            return null;
        return FormatAddress(address, 0);
    }
    /// <summary>
    /// A null result from QueryThreads leaves the cache null, so the next call queries again.
    /// </summary>
    public IEnumerable<ThreadInfo> GetThreads(CommandOptions2 options = default(CommandOptions2))
    {
        IEnumerable<ThreadInfo> threads = cachedThreads;
        if (threads == null)
            threads = cachedThreads = QueryThreads(options);
        return threads;
    }
    protected override void OnStateCleared(ExecutionState2 state)
    {
        this.cachedThreads = null;
        base.OnStateCleared(state);
    }
    /// <summary>
    /// Exchange reads and clears the flag in one step, so only one stop consumes it; that stop
    /// creates a hold on the context's session and disposes it at once. The thread cache is cleared
    /// before the base handlers run, so any GetThreads call they make sees fresh data.
    /// </summary>
    protected override void OnTargetStopped(ItemEventArgs args, StopContext context)
    {
        if (System.Threading.Interlocked.Exchange(ref this.firstStopPending, 0) != 0)
            context.Session.CreateHold(true)?.Dispose();
        cachedThreads = null;
        base.OnTargetStopped(args, context);
    }
    /// <summary>
    /// With a ThreadMapper present, ids come from the mapper, plus MappedThreadId when it is not
    /// already among them, and unnamed threads become "Thread N". Single-threaded mode yields an
    /// empty list. Otherwise the method asks via MI with -thread-info when the feature is
    /// supported, and -thread-list-ids when it is not.
    /// </summary>
    List<ThreadInfo> QueryThreads(CommandOptions2 options)
    {
        if (this.ThreadMapper != null)
        {
            List<ThreadInfo> threads = new List<ThreadInfo>();
            var threadIds = this.ThreadMapper.ThreadIds;
            if (threadIds != null)
            {
                if (this.MappedThreadId is int && !threadIds.Contains((int)this.MappedThreadId))
                    threadIds = threadIds.Concat(new int[] { (int)this.MappedThreadId }).ToArray();
                UpdateThreadFlags(threadIds);
                foreach (var id in threadIds)
                {
                    string name = this.ThreadMapper.GetThreadName(id);
                    if (string.IsNullOrEmpty(name))
                        name = "Thread " + id;

                    threads.Add(new ThreadInfo { Id = id, TargetId = name });
                };
            }
            return threads;
        }
        if (this.Settings.ForceSingleThreadedMode)
            return new List<ThreadInfo>();
        MiResponse response = this.ExecuteDoneCommand(Settings.Features.ThreadInfoSupported ? "-thread-info" : "-thread-list-ids", options);
        if (response == null)
            return null;
        List<ThreadInfo> result = new List<ThreadInfo>();
        {
            // With no "threads" list, each thread id is passed to SwitchThread, and the frame.func
            // and frame.addr of that result fill in its Location.
            System.Collections.Generic.IEnumerable<MiValue> threadValues = response.Results.GetList("threads");
            if (threadValues == null)
            {
                foreach (MiValue idValue in response.Results.GetList("thread-ids"))
                {
                    ThreadInfo thread = new ThreadInfo();
                    if (int.TryParse(idValue.AsString(), out thread.Id))
                    {
                        string idText = idValue.AsString();
                        int id;
                        if (idText != null && int.TryParse(idText, out id))
                        {
                            MiResponse frameResponse = this.ParseResult(this.SwitchThread(DebugThread.FromThreadRef(RegisterRef.FromId(id))), true, false);
                            if (frameResponse != null && frameResponse.RecordClass == "done" && frameResponse.Results != null)
                            {
                                string function = frameResponse.Results.GetString("frame.func");
                                ulong address = frameResponse.Results.GetULong("frame.addr");
                                thread.Location = FormatLocation(address, function, FindLibraryByAddress(address));
                            }
                        }
                        result.Add(thread);
                    }
                }
                return result;
            }
            foreach (MiValue threadValue in threadValues)
            {
                MiTuple tuple = threadValue as MiTuple;
                ThreadInfo thread = new ThreadInfo();
                // The id comes from "id" or else from "thread-id"; an entry with neither is
                // skipped.
                thread.Id = tuple.GetInt("id", -1);
                if (thread.Id == -1)
                    thread.Id = tuple.GetInt("thread-id", -1);
                if (thread.Id == -1)
                    continue;
                // TargetId falls back from target-id to pthread-id and then to the thread name.
                thread.TargetId = tuple.GetString("target-id");
                if (thread.TargetId == null)
                    thread.TargetId = tuple.GetString("pthread-id");
                thread.ThreadName = tuple.GetString("name");
                if (thread.TargetId == null)
                    thread.TargetId = thread.ThreadName;
                thread.State = tuple.GetString("state");
                thread.Details = tuple.GetString("details");
                string function = tuple.GetString("frame.func");
                ulong address = tuple.GetULong("frame.addr");
                thread.Location = FormatLocation(address, function, FindLibraryByAddress(address));
                DemangleInPlace(ref thread.Location);
                result.Add(thread);
            }
            return result;
        }
    }
    /// <summary>
    /// Matching ignores case through ToLower. It returns true for any recognised command whether or
    /// not the command succeeded, and any error is discarded. Steps pass -1, so they act on the
    /// current thread. An unrecognised command returns false.
    /// </summary>
    public bool RunShortcutCommand(string command)
    {
        command = command.ToLower();
        string error;
        if (command == "r" || command == "run")
        {
            this.Run(out error);
            return true;
        }
        if (command == "c" || command == "continue")
        {
            this.TryContinue(out error);
            return true;
        }
        if (command == "s" || command == "step")
        {
            this.Step(StepKind.StepInto, -1, false, out error);
            return true;
        }
        if (command == "n" || command == "next")
        {
            this.Step(StepKind.Next, -1, false, out error);
            return true;
        }
        if (command == "f" || command == "finish")
        {
            this.Step(StepKind.Finish, -1, false, out error);
            return true;
        }
        if (command == "si" || command == "stepi")
        {
            this.Step(StepKind.StepInstruction, -1, false, out error);
            return true;
        }
        if (command == "nexti" || command == "ni")
        {
            this.Step(StepKind.NextInstruction, -1, false, out error);
            return true;
        }
        return false;
    }
    /// <summary>
    /// Order matters: break in, run the user exit commands, apply the exit action (kill through a
    /// CLI command, or disconnect or detach through MI), then send -gdb-exit and mark the session
    /// as terminating. Any other ExitAction goes straight to the exit.
    /// </summary>
    public virtual void Shutdown()
    {
        RequestBreakIn();
        if (ExitCommands != null)
            foreach (var exitCommand in ExitCommands)
                ExecuteUserInput(exitCommand);
        if (Settings.ExitAction == GDBController.ExitAction.KillApp)
        {
            ExecuteCommandFormat("kill");
        }
        else if (Settings.ExitAction == GDBController.ExitAction.Disconnect)
            ExecuteMi("-target-disconnect", default(CommandOptions2));
        else if (Settings.ExitAction == GDBController.ExitAction.Detach)
            ExecuteMi("-target-detach", default(CommandOptions2));
        ExecuteMi("-gdb-exit", default(CommandOptions2));
        MarkTerminating();
    }
    /// <summary>
    /// Returns the "value" field of -gdb-show, or null when there is no response or no value.
    /// </summary>
    public string GetGdbSetting(string name)
    {
        MiResponse response = this.ExecuteDoneCommand("-gdb-show " + name, default(CommandOptions2));
        return response?.Results?.GetString("value");
    }
}
/// <summary>
/// Obtained only through Create, which returns null when the demangler does not return "foo::bar()"
/// for the mangled name "_ZN3foo3barEv". Because Demangle turns any exception into null, a missing
/// native library also ends in null.
/// </summary>
public class NameDemangler
{
    private NameDemangler() { }
    public static NameDemangler Create()
    {
        try
        {
            NameDemangler demangler = new NameDemangler();
            if (demangler.Demangle("_ZN3foo3barEv") != "foo::bar()")
                return null;
            return demangler;
        }
        catch
        {
            return null;
        }
    }
    /// <summary>
    /// Three P/Invoke bindings: this one loads "demangle64", while the default and 32-bit classes
    /// bind "demangle". A returned pointer is freed through the same class that produced it.
    /// </summary>
    static class NativeDemangler64Bit
    {
        [System.Runtime.InteropServices.DllImport("demangle64", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public extern static System.IntPtr DemangleCXXName2(string name);
        [System.Runtime.InteropServices.DllImport("demangle64")]
        public extern static void FreeDemangledCXXName(System.IntPtr name);
    }
    static class NativeDemanglerDefault
    {
        [System.Runtime.InteropServices.DllImport("demangle", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public extern static System.IntPtr DemangleCXXName2(string name);
        [System.Runtime.InteropServices.DllImport("demangle")]
        public extern static void FreeDemangledCXXName(System.IntPtr name);
    }
    static class NativeDemangler32Bit
    {
        [System.Runtime.InteropServices.DllImport("demangle", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public extern static System.IntPtr DemangleCXXName2(string name);
        [System.Runtime.InteropServices.DllImport("demangle")]
        public extern static void FreeDemangledCXXName(System.IntPtr name);
    }
    /// <summary>
    /// Null gives null. A name that does not start with "_", or already contains "::", is returned
    /// unchanged, so "main" stays "main". The native library is chosen by platform first and then
    /// by pointer size. A zero pointer, an empty result or any exception gives null, and
    /// DemangleInPlace then keeps the original name.
    /// </summary>
    public string Demangle(string name)
    {
        try
        {
            bool is64Bit = System.IntPtr.Size == 8;
            if (name == null)
                return null;
            if (!name.StartsWith("_") || name.Contains("::"))
                return name;
            System.IntPtr demangledPtr;
            if (!Platform2.IsPrimaryPlatform)
                demangledPtr = NativeDemanglerDefault.DemangleCXXName2(name);
            else if (is64Bit)
                demangledPtr = NativeDemangler64Bit.DemangleCXXName2(name);
            else
                demangledPtr = NativeDemangler32Bit.DemangleCXXName2(name);
            if (demangledPtr == System.IntPtr.Zero)
                return null;
            // The text is copied into a managed string before the native buffer is freed, because
            // the pointer must not be read after the free.
            string demangled = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(demangledPtr);
            if (!Platform2.IsPrimaryPlatform)
                NativeDemanglerDefault.FreeDemangledCXXName(demangledPtr);
            else if (is64Bit)
                NativeDemangler64Bit.FreeDemangledCXXName(demangledPtr);
            else
                NativeDemangler32Bit.FreeDemangledCXXName(demangledPtr);
            if (demangled == "")
                demangled = null;
            return demangled;
        }
        catch
        {
            return null;
        }
    }
}
