/*
 * Drives a GDB session against a macOS kernel in order to debug one kernel extension (KEXT)
 * bundle. Startup runs on its own thread. It indexes Info.plist files from the Kernel Debug Kit
 * volume into KextDatabase, loads the kernel symbols, connects over a GDB server or KDP and
 * sources kgmacros. It can also register IOStatistics::onKextLoad, IOStatistics::onKextUnload and
 * panic through base.c.j, keeping the results whose v1 the module-event handlers compare with the
 * id in each event. Those handlers work on fresh threads: they read kernel structures, update the
 * KextModuleList in j1 and add or remove symbol files through the SymbolFileManager in t1. After
 * each change, UpdateDriverState derives the project KEXT's state from the bundle in c, the module
 * list and the registered symbols.
 */
using GDBController;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using VisualGDB.Backend;

public partial class KextDebugSession : GdbSession, IDebugSession {
    /// <summary>
    /// Only locations under /SourceCache/ that also match regex p are handled, and the ref argument
    /// is never reassigned. Groups 2 and 3 of the match are passed to s1.j, and s1.c receives a new
    /// SourceCacheItem for them only when that call returns 0.
    /// </summary>
    private void MapSourceCachePath(ref string locationExpression) {
        if (locationExpression == null || !locationExpression.StartsWith("/SourceCache/")) {
            return;
        }
        Match m = this.p.Match(locationExpression);
        if (!m.Success) {
            return;
        }
        string fullPath = m.Groups[2].ToString();
        string rel = m.Groups[3].ToString();
        if(this.s1.j(fullPath, rel) == 0)
        {
            this.s1.c(new SourceCacheItem(), fullPath, rel, true);
        }
    }

    /// <summary>
    /// Returns true at once with a null message. The real startup runs on a new thread, and its
    /// failures surface through m8(null) and the log rather than through this return value.
    /// </summary>
    public override bool TryStart(out string a) {
        a = null;
        new Thread(new ThreadStart(this.RunStartup)).Start();
        return true;
    }

    /// <summary>
    /// Raised only at the very end of a successful RunStartup, with f as the argument. An exception
    /// thrown by a handler is logged and does not undo the startup.
    /// </summary>
    public event SessionEventHandler<xz> StartupCompleted;

    /// <summary>
    /// The steps run in a fixed order. Each GDB step checks the prefix of the result's c text
    /// (^done or ^connected) and throws on a mismatch, which jumps to the outer catch and aborts
    /// everything after it.
    /// </summary>
    private void RunStartup()
    {
        try
        {
            if(!EditionFeatures.a(EditionFeatures.b.m, false))
            {
                UserMessages.c1("Your edition of VisualGDB does not support KEXT projects.");
                throw new NotSupportedException();
            }
            string text = this.b.KernelPath;
            if (this.b.KernelDebugVolumeLocation != null)
            {
                this.LogMessage("Indexing symbol files in " + this.b.KernelDebugVolumeLocation + "...");
            }
            // The database must exist before LoadKextInfo, because that call adds the project's
            // own bundle into the same index.
            this.m1 = new KextDebugSession.KextDatabase(this, this.b.KernelDebugVolumeLocation);
            string bundlePath = this.h;
            this.c = this.m1.LoadKextInfo(bundlePath);
            // LoadKextInfo returns null on any failure. If v6 returns, startup continues, and the
            // null c later makes UpdateDriverState report Error.
            if (this.c == null)
            {
                this.v6("Cannot load KEXT from " + bundlePath);
            }
            // The kernel image from KernelPath is loaded as both executable and symbols before the
            // target is selected.
            CommandResult result = this.ma("-file-exec-and-symbols {0}", new object[]
            {
                text
            });
            if (result == null || !result.c.StartsWith("^done"))
            {
                throw new InvalidOperationException("Cannot load MacOS kernel symbols");
            }
            // With a GDBServerTarget configured, GDB connects to it as a plain remote target.
            // Otherwise it uses remote-kdp, and only that path runs the kdp-reattach step below.
            if (this.b.GDBServerTarget != null)
            {
                result = this.ma("-target-select remote {0}", new object[]
                {
                    this.b.GDBServerTarget
                });
            }
            else
            {
                result = this.ma("-target-select remote-kdp", new object[0]);
            }
            if (result == null || !result.c.StartsWith("^connected"))
            {
                throw new InvalidOperationException("Cannot connect to remote target");
            }
            // The macros file sits at the root of the Kernel Debug Kit volume. A null location
            // formats as an empty string, so the command becomes "source /kgmacros".
            result = this.a3("source {0}/kgmacros", new object[]
            {
                this.b.KernelDebugVolumeLocation
            });
            if (result == null || !result.c.StartsWith("^done"))
            {
                throw new InvalidOperationException("Cannot load kernel debugging macros");
            }
            // When the debugger's features lack reliable breakpoint notifications, a scope from
            // t6(false) is handed to base.c.e1 and disposed immediately afterwards.
            if(!this.o7.Features.ReliableBreakpointNotifications)
            {
                using (CommandScope scope = this.t6(false))
                {
                    base.c.e1(scope);
                }
            }
            // Only KDP connections reattach. A ReattachCommand built from e1 runs first, then
            // kdp-reattach with the same e1, and any result other than ^done aborts startup.
            if (this.b.GDBServerTarget == null)
            {
                new ReattachCommand(this.e1).a_2(null, false);
                result = this.a3("kdp-reattach {0}", new object[]
                {
                    this.e1
                });
                if (result == null || !result.c.StartsWith("^done"))
                {
                    throw new InvalidOperationException();
                }
            }
            // Symbols for already loaded KEXTs are added before load and unload tracking starts,
            // so LoadedCount here counts only this bulk pass.
            if (this.b.LoadAppleSymbolsOnStart)
            {
                this.LogMessage("VisualGDB is loading symbols for loaded KEXTs... This might take a while.");
                this.LoadAllKextSymbols();
                this.LogMessage("Loaded " + this.t1.LoadedCount + " symbol files.");
            }
            if (this.b.TrackModuleLoading)
            {
                // After its first use, bundlePath only receives the discarded out value of each
                // call.
                this.p1 = base.c.j("IOStatistics::onKextLoad", out bundlePath, false);
                this.a = base.c.j("IOStatistics::onKextUnload", out bundlePath, false);
                this.d7 += new ModuleEventHandler(this.OnKextBreakpoint);
            }
            if (this.b.StopOnKernelPanic)
            {
                this.o1 = base.c.j("panic", out bundlePath, false);
                this.d7 += new ModuleEventHandler(this.OnPanicBreakpoint);
            }
            // Publishes the initial driver state once the module list and symbol registrations
            // from the steps above are in place.
            this.UpdateDriverState();
            this.h_2();
            this.i6(out bundlePath);
            try
            {
                if(this.StartupCompleted != null)
                    this.StartupCompleted(this.f);
            }
            catch(Exception ex)
            {
                this.w7(LogLevel.i, ex.Message);
            }
        }
        catch (Exception ex2)
        {
            // Any failure in the steps above ends startup at this point: the message is logged and
            // m8 is called with null.
            Logger.s.d_2("Cannot start debugging: " + ex2.Message);
            this.m8(null);
        }
    }

    /// <summary>
    /// Three things must hold: the event carries f.c, a panic registration exists in o1, and the id
    /// read with f.c.i("", -1) (-1 when absent) equals o1.v1. The scope from evt.i.b(true) is
    /// created on this thread, then owned and disposed by the worker thread.
    /// </summary>
    private void OnPanicBreakpoint(CommandModel a, ModuleEventArgs evt) {
        if (evt.f?.c == null) {
            return;
        }
        if (this.o1 == null) {
            return;
        }
        int id = evt.f.c.i("", -1);
        if (id != this.o1.v1) {
            return;
        }
        // The panic is evaluated on a separate thread, so this handler returns without waiting for
        // the GDB commands issued there.
        new Thread(new ParameterizedThreadStart(this.HandleKernelPanic)).Start(evt.i.b(true));
    }

    /// <summary>
    /// Both registrations are set together in RunStartup, and both must exist. The load id is
    /// compared before the unload id, and an event matching neither is ignored.
    /// </summary>
    private void OnKextBreakpoint(CommandModel a, ModuleEventArgs evt) {
        if (evt.f?.c == null) {
            return;
        }
        if (this.a == null || this.p1 == null) {
            return;
        }
        int id = evt.f.c.i("", -1);
        if (id == this.p1.v1) {
            new Thread(new ParameterizedThreadStart(this.HandleKextLoaded)).Start(evt.i.b(true));
            return;
        }
        if (id == this.a.v1) {
            new Thread(new ParameterizedThreadStart(this.HandleKextUnloaded)).Start(evt.i.b(true));
        }
    }

    /// <summary>
    /// The argument must be the CommandScope passed from OnKextBreakpoint. The using disposes it on
    /// every path, including the early returns and swallowed exceptions.
    /// </summary>
    private void HandleKextLoaded(object a) {
        try {
            using (CommandScope scope = (CommandScope)a) {
                // The name is read first; when the expression cannot be evaluated, nothing is
                // added.
                string name = CommandModel.w(this.EvaluateExpression("(char *)kmod_info->name", -1, -1, true));
                if (name == null) {
                    return;
                }
                string bundlePath;
                VariableObject kmodInfo = this.CreateVariable("kmod_info", -1, -1, out bundlePath, null);

                if (kmodInfo != null) {
                    int num = 0;
                    // Children of the kmod_info variable object are indexed by their c member, so
                    // each field below is looked up by its name.
                    List<VariableObject> children = this.ListChildren(kmodInfo, ref num, this.GetChildCount(kmodInfo), true, 0);
                    Dictionary<string, VariableObject> fields = new Dictionary<string, VariableObject>();
                    foreach (VariableObject child in children) {
                        fields[child.c] = child;
                    }
                    ulong loadAddr;

                    // The indexer throws KeyNotFoundException when a field is missing, and the
                    // outer catch then ends the handler silently. An unparsable address also
                    // returns before any module is added.
                    if (!GDBWorkaroundDatabase.ParseAddr(this.g3(fields["address"]), out loadAddr)) {
                        return;
                    }

                    // KextModuleInfo hides some base members with its own. Here d holds the
                    // kmod_info pointer value, while the cast below writes the version string into
                    // the base class's d. Likewise module.b is the name, and the base b elsewhere
                    // is the symbols-loaded flag.
                    KextModuleInfo module = new KextModuleInfo();
                    module.i = loadAddr;
                    GDBWorkaroundDatabase.ParseAddr(this.g3(kmodInfo), out module.d);
                    GDBWorkaroundDatabase.ParseAddr(this.g3(fields["size"]), out module.f);
                    int.TryParse(this.g3(fields["id"]), out module.c);
                    int.TryParse(this.g3(fields["reference_count"]), out module.a);
                    ((DebugModel.BreakpointInfo)module).d = CommandModel.w(this.EvaluateExpression("(char *)kmod_info->version", -1, -1, true));

                    // The bundle name from kmod_info->name fills the b, j and g members alike.
                    module.b = module.j = module.g = name;
                    // The module must be in j1 before UpdateDriverState runs, because FindByName
                    // decides between Unloaded and Loaded.
                    this.j1.AddModule(module);
                    // Forcing the reload matters when a KEXT is loaded again at a new address:
                    // without it, AddSymbolFile would see the executable path already registered
                    // and keep the old address.
                    this.LoadKextSymbols(module, true, false);
                    // The update reports the load of the named module with base address i and size
                    // f.
                    BreakpointUpdate update = new BreakpointUpdate();
                    update.e = module.b;
                    update.f = true;
                    update.g = new ulong?(module.i);
                    update.h = new ulong?(module.f);

                    this.RegisterLibrary(update);
                    base.c.e1(scope);
                    this.UpdateDriverState();
                }
            }
        } catch {
            return;
        }
    }

    private void HandleKextUnloaded(object a) {
        try {
            using (CommandScope scope = (CommandScope)a) {
                // On unload, the bundle identifier is read from the kext object instead of
                // kmod_info.
                string name = CommandModel.w(this.EvaluateExpression("kext->bundleID->string", -1, -1, true));
                if (name == null) {
                    return;
                }
                // The symbol file is removed before the module leaves j1. If the module was never
                // listed, the update is sent without an address range.
                this.t1.UnloadSymbolFile(name);
                KextDebugSession.KextModuleInfo module = this.j1.TakeByName(name);
                BreakpointUpdate update = new BreakpointUpdate();
                update.e = name;
                update.f = false;
                if (module != null) {
                    update.g = new ulong?(module.i);
                    update.h = new ulong?(module.f);
                }
                this.RegisterLibrary(update);
                base.c.e1(scope);
                this.UpdateDriverState();
            }
        } catch {
            return;
        }
    }

    private void HandleKernelPanic(object a) {
        try {
            using ((CommandScope)a) {
                // For example, when str evaluates to "bad lock", the stop reason becomes "Kernel
                // panic: bad lock". When it cannot be read, the reason is plain "Kernel panic".
                string str = CommandModel.w(this.EvaluateExpression("str", -1, -1, true));
                string reason;
                if (str != null) {
                    reason = string.Format("Kernel panic: {0}", str);
                }
                else {
                    reason = "Kernel panic";
                }
                // The panic is reported through h5 as a stop of kind SignalReceived, with h set to
                // -1.
                this.h5(new FrameRequest {
                    c = GDBController.KnownStopReason.SignalReceived,
                    a = reason,
                    h = -1
                });
            }
        }
        catch {
            return;
        }
    }

    private void LogMessage(string a) {
        this.w7(LogLevel.a, a);
    }

    /// <summary>
    /// Starts LoadAllKextSymbols on a new thread and returns without waiting for it.
    /// </summary>
    public void RefreshSymbolsAsync() {
        new Thread(new ThreadStart(LoadSymbolsThread)).Start();
    }

    /// <summary>
    /// Disposes f and clears it, so a second reset does nothing.
    /// </summary>
    public override void OnReset() {
        if (this.f != null) {
            this.f.Dispose();
            this.f = null;
        }
    }

    /// <summary>
    /// Walks the kernel's kmod linked list in batches of a expressions per GDB round trip. With a =
    /// 2, the first batch evaluates "kmod" and "kmod-&gt;next". The last value read, say 0x5000,
    /// becomes "((kmod_info *)0x5000)", so the next batch evaluates that expression followed by
    /// "-&gt;next" and then by "-&gt;next-&gt;next".
    /// </summary>
    private List<ulong> ReadKmodAddresses(int a) {
        List<ulong> list = new List<ulong>();
        string text = null;
        List<string> list2 = new List<string>();
        while (true) {
            string item = null;
            for (int i = 0; i < a; i++) {
                if (text == null) {
                    text = "kmod";
                    list2.Add("-data-evaluate-expression \"kmod\"");
                }
                else {
                    if (item == null) {
                        item = text + "->next";
                    }
                    else {
                        item += "->next";
                    }
                    list2.Add(string.Format("-data-evaluate-expression \"{0}\"", item));
                }
            }
            // A null batch result leaves the loop and returns null, not a partial list.
            CommandResult[] array = this.ea(list2.ToArray());
            if (array == null) {
                break;
            }
            for (int j = 0; j < a; j++) {
                MiOutput.MiRecord record = this.e3(array[j], true, false);
                if (record == null || record.c == null) {
                    return null;
                }
                if (record.b != "done") {
                    // Dereferencing a null next pointer produces exactly this message, which marks
                    // the end of the list, so the addresses gathered so far are returned. Any
                    // other error yields null.
                    if (record.c.g("msg") == "Cannot access memory at address 0x0") {
                        return list;
                    }
                    return null;
                }
                else {
                    ulong item2;
                    if (!record.c.dpf("value", out item2)) {
                        return null;
                    }
                    list.Add(item2);
                    // Only the last value of each batch seeds the next batch. The cast lets GDB
                    // apply ->next to a raw address.
                    if (j == a - 1) {
                        text = record.c.g("value");
                        if (text == null) {
                            return null;
                        }
                        text = string.Format("((kmod_info *){0})", text);
                    }
                }
            }
            list2.Clear();
        }
        return null;
    }

    private bool ProbeKmodList() {
        this.ReadKmodAddresses(2);
        return false;
    }

    /// <summary>
    /// Runs the showallkexts macro and turns each matching output line into a KextModuleInfo. The
    /// result replaces the whole module list.
    /// </summary>
    private List<DebugModel.BreakpointInfo> ListLoadedKexts() {
        CommandResult result = this.a3("showallkexts", new object[0]);
        if (result == null || result.c == null || !result.c.StartsWith("^done")) {
            return null;
        }
        // Seven whitespace-separated columns: three lowercase hex numbers, two decimals, a version
        // and a name. For example, "0x1 0x2000 0x300 12 0 1.0.0 com.example.foo" gives d=0x1,
        // i=0x2000, f=0x300, c=12, a=0, version "1.0.0" and name "com.example.foo". Lines that do
        // not match, including headers, are skipped.
        Regex regex = new Regex("^(0x[0-9a-f]+)[ \t]+(0x[0-9a-f]+)[ \t]+(0x[0-9a-f]+)[ \t]+([0-9]+)[ \t]+([0-9]+)[ \t]+([^ \t]+)[ \t]+([^ \t]+)$");
        List<KextModuleInfo> list = new List<KextModuleInfo>();
        foreach (string text in result.a) {
            Match match = regex.Match(text.TrimEnd(new char[]
            {
                '\n'
            }));
            if (!match.Success) {
                continue;
            }
            KextModuleInfo module = new KextModuleInfo();
            GDBWorkaroundDatabase.ParseAddr(match.Groups[1].ToString(), out module.d);
            GDBWorkaroundDatabase.ParseAddr(match.Groups[2].ToString(), out module.i);
            GDBWorkaroundDatabase.ParseAddr(match.Groups[3].ToString(), out module.f);
            int.TryParse(match.Groups[4].ToString(), out module.c);
            int.TryParse(match.Groups[5].ToString(), out module.a);
            ((DebugModel.BreakpointInfo)module).d = match.Groups[6].ToString();
            module.b = (module.j = (module.g = match.Groups[7].ToString()));
            // A module already registered with SymbolFileManager is marked as having symbols and
            // gets the bundle directory as its path.
            string text2 = this.t1.GetSymbolFilePath(module.b);
            if (text2 != null) {
                module.k = text2;
                ((DebugModel.BreakpointInfo)module).b = true;
            }
            list.Add(module);
        }
        // The list itself is stored, replacing any modules that HandleKextLoaded added earlier.
        this.j1.SetModules(list);
        List<DebugModel.BreakpointInfo> list2 = new List<DebugModel.BreakpointInfo>();
        foreach (KextDebugSession.KextModuleInfo item in list) {
            list2.Add(item);
        }
        return list2;
    }

    /// <summary>
    /// After the base call, each frame whose address d falls in a listed module (the first whose h
    /// accepts it) is given that module's name in c and the module in i.
    /// </summary>
    public override DebugModel.StackFrame[] GetFramesWithKextInfo(int a, bool e, bool d, int c = -1, int b = 0) {
        DebugModel.StackFrame[] array = base.GetFramesWithKextInfo(a, e, d, c, b);
        if (array == null) {
            return null;
        }
        foreach (DebugModel.StackFrame frame in array) {
            KextModuleInfo module = this.j1.FindByAddress(frame.d);
            if (module != null) {
                frame.c = module.b;
                frame.i = module;
            }
        }
        return array;
    }

    /// <summary>
    /// Each call runs showallkexts again and rebuilds j1.
    /// </summary>
    public override List<DebugModel.BreakpointInfo> GetModules() {
        return this.ListLoadedKexts();
    }

    //This indexes KEXT symbols for these KEXTs.
    public override bool TryLoadSymbolFile(DebugModel.BreakpointInfo a) {
        return this.LoadKextSymbols(a, true, true);
    }

    /// <summary>
    /// b is passed to AddSymbolFile as forceReload. flag only controls whether a KEXT that is
    /// absent from the database is logged. Anything other than a KextModuleInfo returns false.
    /// </summary>
    private bool LoadKextSymbols(DebugModel.BreakpointInfo a, bool b, bool flag = false)
    {
        KextDebugSession.KextModuleInfo module = a as KextDebugSession.KextModuleInfo;
        if (module == null)
        {
            return false;
        }
        KextDebugSession.KextDatabase.KextBundle bundle = this.m1.FindKext(module.b);
        if (bundle == null)
        {
            if (flag)
            {
                this.w7(LogLevel.i, "VisualGDB: Cannot find a matching KEXT for " + module.b + " on the debugging machine");
            }
            return false;
        }
        // The symbols are added at the module's load address i, not at the kmod_info pointer d.
        if (!this.t1.AddSymbolFile(bundle, module.b, a.i, b))
        {
            return false;
        }
        a.b = true;
        // k receives the bundle directory, the same value GetSymbolFilePath later returns, not the
        // executable path.
        a.k = bundle.ept;
        return true;
    }

    protected override bool WaitWithTimeout(string d, bool c, EventWaitHandle b, TimeSpan a)
    {
        if (a.TotalMilliseconds > 100.0)
        {
            base.f1(true);
        }
        return base.WaitWithTimeout(d, c, b, a);
    }

    /// <summary>
    /// Lets k1 refresh its module list from this session through g, then adds symbols for every
    /// KEXT entry without forcing. Files already registered are kept as they are, and other module
    /// types are skipped.
    /// </summary>
    public void LoadAllKextSymbols()
    {
        base.c.k1.g(this);
        foreach (DebugModel.BreakpointInfo module in base.c.k1.b())
        {
            if (module is KextDebugSession.KextModuleInfo)
            {
                this.LoadKextSymbols(module, true, false);
            }
        }
        this.UpdateDriverState();
    }

    /// <summary>
    /// Checked in order: no project bundle gives Error; a bundle id not in j1 gives Unloaded;
    /// registered symbols give Loaded; otherwise LoadedWithoutSymbols. The event fires on every
    /// call, even when the state is unchanged.
    /// </summary>
    private void UpdateDriverState()
    {
        if (this.c == null)
        {
            this.o = DriverState.Error;
        }
        else if (this.j1.FindByName(this.c.a) == null)
        {
            this.o = DriverState.Unloaded;
        }
        else if (this.t1.GetSymbolFilePath(this.c.a) != null)
        {
            this.o = DriverState.Loaded;
        }
        else
        {
            this.o = DriverState.LoadedWithoutSymbols;
        }
        if (this.DriverStateChanged != null)
        {
            this.DriverStateChanged(this, this.o);
        }
    }

    public string KextName
    {
        get
        {
            return PathUtility.k(this.h);
        }
    }

    public DriverState DriverState
    {
        get
        {
            return this.o;
        }
    }

    public event DriverStateHandler DriverStateChanged;

    public void RegisterLogHandler()
    {
        this.r1.h(new Action<string>(this.LogMessage));
    }

    public void UnregisterLogHandler()
    {
        this.r1.i(new Action<string>(this.LogMessage));
    }

    /// <summary>
    /// Applies only when the fallback option is on and the location contains '/'. For example,
    /// "/src/drv/foo.c" becomes "foo.c", and true signals that a was changed.
    /// </summary>
    protected override bool TryAdjustOutput(ref string a)
    {
        if (this.b.FallbackToBreakpointsWithFileNameOnly && a.Contains("/"))
        {
            a = Path.GetFileName(a);
            return true;
        }
        return false;
    }

    public bool SupportsNativeBreakpoints
    {
        get
        {
            return true;
        }
    }

    private void LoadSymbolsThread()
    {
        this.LoadAllKextSymbols();
    }

    public partial class KextModuleInfo : DebugModel.BreakpointInfo
    {
        /// <summary>
        /// For example: "com.example.foo at 0x2000".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} at 0x{1:x}", this.b, this.i);
        }
    }

    private partial class KextModuleList
    {
        /// <summary>
        /// Every member takes lock(this), so the list can be shared between the startup, breakpoint
        /// and frame threads.
        /// </summary>
        public KextModuleList()
        {
            this.a = new List<KextModuleInfo>();
        }

        /// <summary>
        /// Stores the caller's list itself as the new contents.
        /// </summary>
        public void SetModules(List<KextModuleInfo> list)
        {
            lock (this)
            {
                this.a = list;
            }
        }

        /// <summary>
        /// Returns the first module whose h accepts the address, or null.
        /// </summary>
        public KextModuleInfo FindByAddress(ulong address)
        {
            lock (this)
            {
                foreach (KextModuleInfo module in this.a)
                {
                    if (module.h(address))
                    {
                        return module;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Names are compared exactly, and the first match wins. AddModule does not prevent
        /// duplicates.
        /// </summary>
        public KextModuleInfo FindByName(string name)
        {
            lock (this)
            {
                foreach (KextModuleInfo module in this.a)
                {
                    if (module.b == name)
                    {
                        return module;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Removes and returns only the first module with this name.
        /// </summary>
        public KextModuleInfo TakeByName(string name)
        {
            lock (this)
            {
                for (int i = 0; i < this.a.Count; i++)
                {
                    KextModuleInfo module = this.a[i];
                    if (module.b == name)
                    {
                        this.a.RemoveAt(i);
                        return module;
                    }
                }
            }
            return null;
        }

        public void AddModule(KextModuleInfo item)
        {
            lock (this)
            {
                this.a.Add(item);
            }
        }
    }

    private partial class SymbolFileManager {
        /// <summary>
        /// f maps executable paths to load addresses and d maps bundle identifiers to bundles. Both
        /// ignore case under the current culture.
        /// </summary>
        public SymbolFileManager(KextDebugSession a) {
            this.f = new Dictionary<string, ulong>((IEqualityComparer<string>)StringComparer.CurrentCultureIgnoreCase);
            this.d = new Dictionary<string, KextDatabase.KextBundle>((IEqualityComparer<string>)StringComparer.CurrentCultureIgnoreCase);
            this.a = a;
        }

        /// <summary>
        /// An executable already registered returns true without any GDB command unless forceReload
        /// is set. A forced reload removes the old file first and then adds it again at the new
        /// address.
        /// </summary>
        public bool AddSymbolFile(KextDatabase.KextBundle a, string key, ulong address, bool forceReload = false) {
            string text = a.ExecutablePath;
            if (this.f.ContainsKey(text)) {
                if (!forceReload) {
                    return true;
                }
                this.RemoveSymbolFile(a, key);
            }
            // For example: "add-symbol-file /Volumes/KDK/Foo.kext/Contents/MacOS/Foo 0x2000".
            CommandResult result = this.a.a3("add-symbol-file {0} 0x{1:x}", new object[] {
                text,
                address
            });
            if (result == null || !result.e) {
                return false;
            }
            // Both maps change only after GDB reports success through e, so a failed add leaves
            // the previous state.
            this.f[text] = address;
            this.d[key] = a;
            return true;
        }

        /// <summary>
        /// The maps are cleared only when GDB accepts the remove-symbol-file command.
        /// </summary>
        private bool RemoveSymbolFile(KextDatabase.KextBundle info, string key) {
            CommandResult result = this.a.a3("remove-symbol-file {0}", new object[] {
                info.ExecutablePath
            });
            if (result == null || !result.e) {
                return false;
            }
            this.f.Remove(info.ExecutablePath);
            this.d.Remove(key);
            return true;
        }

        /// <summary>
        /// An unknown bundle identifier returns false without sending any command to GDB.
        /// </summary>
        public bool UnloadSymbolFile(string extensionBundleName) {
            KextDatabase.KextBundle bundle;
            if (!this.d.TryGetValue(extensionBundleName, out bundle)) {
                return false;
            }
            return this.RemoveSymbolFile(bundle, extensionBundleName);
        }

        /// <summary>
        /// Counts distinct registered executable paths.
        /// </summary>
        public int LoadedCount {
            get {
                return this.f.Count;
            }
        }

        /// <summary>
        /// Returns the bundle directory (ept), or null when the bundle id has no registered
        /// symbols.
        /// </summary>
        internal string GetSymbolFilePath(string bundleName) {
            KextDatabase.KextBundle bundle;
            if (!this.d.TryGetValue(bundleName, out bundle)) {
                return null;
            }
            return bundle.ept;
        }
    }

    private partial class KextDatabase {
        /// <summary>
        /// Builds a case-insensitive index from bundle identifier to bundle. If a1 fails for the
        /// helper script in the temp directory, the constructor returns with an empty index and no
        /// error.
        /// </summary>
        public KextDatabase(KextDebugSession a, string kernelDebugKitVolumePath) {
            this.d = new Dictionary<string, KextDatabase.KextBundle>((IEqualityComparer<string>)StringComparer.CurrentCultureIgnoreCase);
            this.h = a;
            string tempDir = this.h.i1.f2.n_2;
            if (!this.h.i1.a1(tempDir, "com_dravidor_VisualGDB_sendplists", "cat $1/*.kext/Contents/Info.plist")) {
                return;
            }
            // The helper script prints every *.kext/Contents/Info.plist on the volume back to
            // back. Null output throws, and RunStartup catches that.
            List<string> list = this.h.i1.p("sh", tempDir + "/com_dravidor_VisualGDB_sendplists " + QuoteShellArgument(kernelDebugKitVolumePath), null, null, -1, true);
            if (list == null) {
                throw new Exception("Cannot access Kernel Debug Kit volume");
            }
            this.ParsePlistOutput(kernelDebugKitVolumePath, list);
        }

        /// <summary>
        /// Wraps the value in single quotes and turns each embedded quote into '\'' so the shell
        /// sees one literal word. For example, it's becomes 'it'\''s'. Null becomes an empty
        /// string.
        /// </summary>
        private static string QuoteShellArgument(string value) {
            if (value == null) {
                return "";
            }
            return "'" + value.Replace("'", "'\\''") + "'";
        }

        /// <summary>
        /// Splits the concatenated output at each line starting with "&lt;?xml". For example, two
        /// plists printed in a row become two separate documents, the second starting at its own
        /// declaration. The final chunk is flushed after the loop.
        /// </summary>
        private void ParsePlistOutput(string kernelDebugKitVolumePath, List<string> lines) {
            StringBuilder stringBuilder = new StringBuilder(4096);
            for (int i = 0; i < lines.Count; i++) {
                if (lines[i].StartsWith("<?xml") && stringBuilder.Length != 0) {
                    this.AddPlist(kernelDebugKitVolumePath, stringBuilder.ToString());
                    stringBuilder.Length = 0;
                }
                stringBuilder.AppendLine(lines[i]);
            }
            if (stringBuilder.Length != 0) {
                this.AddPlist(kernelDebugKitVolumePath, stringBuilder.ToString());
            }
        }
        /// <summary>
        /// A chunk that fails to parse is ignored. A later plist with the same bundle identifier
        /// overwrites an earlier one.
        /// </summary>
        private void AddPlist(string kernelDebugKitVolumePath, string plist) {
            try {
                KextDatabase.PlistReader reader = new KextDatabase.PlistReader(plist);
                string bundleId = reader.BundleIdentifier;
                string executable = reader.ExecutableName;
                if (bundleId != null && executable != null) {
                    // The bundle path comes from the executable name, not the directory found:
                    // volume "/Volumes/KDK" with executable "Foo" gives "/Volumes/KDK/Foo.kext".
                    this.d[bundleId] = new KextDatabase.KextBundle(string.Format("{0}/{1}.kext", kernelDebugKitVolumePath, executable), executable, bundleId);
                }
            }
            catch {
                return;
            }
        }

        /// <summary>
        /// Reads the project bundle's Info.plist. Only p is quoted, and the shell joins the quoted
        /// word with the unquoted suffix. Any exception, or a missing identifier or executable,
        /// yields null.
        /// </summary>
        internal KextDatabase.KextBundle LoadKextInfo(string p) {
            KextDatabase.KextBundle result;
            try {
                List<string> list = this.h.i1.p("cat", QuoteShellArgument(p) + "/Contents/Info.plist", null, null, -1, true);
                if (list == null) {
                    result = null;
                }
                else {
                    KextDatabase.PlistReader reader = new KextDatabase.PlistReader(string.Join("\r\n", list.ToArray()));
                    string bundleId = reader.BundleIdentifier;
                    string executable = reader.ExecutableName;
                    if (bundleId == null || executable == null) {
                        result = null;
                    }
                    else {
                        // The project bundle replaces any volume entry with the same identifier,
                        // so its own path is used for symbols.
                        result = (this.d[bundleId] = new KextDatabase.KextBundle(p, executable, bundleId));
                    }
                }
            }
            catch {
                result = null;
            }
            return result;
        }

        public KextDatabase.KextBundle FindKext(string extensionBundleName) {
            KextDatabase.KextBundle result;
            this.d.TryGetValue(extensionBundleName, out result);
            return result;
        }

        public partial class KextBundle {
            /// <summary>
            /// ept is the bundle directory, c the executable name and a the bundle identifier.
            /// </summary>
            public KextBundle(string bundlePath, string executableName, string id) {
                ept = bundlePath;
                c = executableName;
                a = id;
            }

            /// <summary>
            /// For example, "/Volumes/KDK/Foo.kext" with executable "Foo" gives
            /// "/Volumes/KDK/Foo.kext/Contents/MacOS/Foo".
            /// </summary>
            public string ExecutablePath {
                get {
                    return string.Format("{0}/Contents/MacOS/{1}", ept, c);
                }
            }
        }

        private partial class PlistReader {
            public PlistReader(string plistText) {
                this.a = new Dictionary<string, string>();
                XmlDocument document = new XmlDocument();
                // No external resources are resolved, so the DTD a plist normally references is
                // not fetched while loading.
                document.XmlResolver = null;
                document.LoadXml(plistText);
                // Only direct children of the top-level dict are read. A plist without one leaves
                // the map empty.
                XmlNode dict = document.SelectSingleNode("plist/dict");
                if (dict == null) {
                    return;
                }
                string currentKey = null;
                // A key element sets the pending key. A following string element with a single
                // text child stores its text under that key. Any non-key element, stored or not,
                // clears the pending key. For example, a boolean after a key discards that key. A
                // repeated key keeps the last value.
                foreach (object obj in dict.ChildNodes) {
                    XmlElement element = obj as XmlElement;
                    if (element != null) {
                        if (element.Name == "string" && currentKey != null && element.ChildNodes.Count == 1 && element.ChildNodes[0] is XmlText) {
                            this.a[currentKey] = (element.ChildNodes[0] as XmlText).InnerText;
                        }
                        if (element.Name == "key") {
                            if (element.ChildNodes.Count == 1 && element.ChildNodes[0] is XmlText) {
                                currentKey = (element.ChildNodes[0] as XmlText).InnerText;
                                continue;
                            }
                        }
                        else {
                            currentKey = null;
                        }
                    }
                }
            }

            /// <summary>
            /// Returns null when the key is absent.
            /// </summary>
            public string GetValue(string name) {
                string result;
                this.a.TryGetValue(name, out result);
                return result;
            }

            public string BundleIdentifier {
                get {
                    return this.GetValue("CFBundleIdentifier");
                }
            }

            public string ExecutableName {
                get {
                    return this.GetValue("CFBundleExecutable");
                }
            }
        }
    }
}
