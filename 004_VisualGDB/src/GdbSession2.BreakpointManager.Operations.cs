/*
 * Keeps the debugger's table of user breakpoints in step with GDB over the MI protocol. Creating,
 * deleting, enabling, moving and watching all go through MI commands on the owning session, and
 * the resulting Breakpoint3 objects are kept in a dictionary keyed by GDB breakpoint number. When
 * the target stops, OnStopped maps the stop back to a known breakpoint, drains newly loaded
 * libraries and hands slower follow-up work to background threads, each of which holds the
 * inferior until it finishes. OnGdbOutput counts output lines since GDB's shared-library stop
 * message, which lets OnStopped recognise such stops. LoadBreakpointsFromGdb re-reads -break-list
 * to refresh the addresses of known breakpoints, and subscribers learn of changes through three
 * events whose handler lists are updated without locks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using MeldeTia.Tools;
using VisualGDBExtensibility;
using static MiOutput;

public partial class GdbSession2 : GdbSession
{
    public partial class BreakpointManager
    {
        /// <summary>
        /// Known breakpoints keyed by GDB's breakpoint number. Every read and write in this class
        /// locks on this dictionary, because stop handling and command callers run on different
        /// threads.
        /// </summary>
        Dictionary<int, Breakpoint3> breakpoints = new Dictionary<int, Breakpoint3>();
        /// <summary>
        /// Receives the inferior and session on every stop (StartLoad) and each shared library
        /// update (ApplyUpdate).
        /// </summary>
        BreakpointTableLoader sharedLibraryTracker = new BreakpointTableLoader();
        /// <summary>
        /// Counts output lines since GDB last printed its shared-library stop message. OnStopped
        /// treats a value of exactly 1 as a shared-library stop. Starting at int.MaxValue keeps
        /// that check false until the message has been seen once.
        /// </summary>
        uint stopCounter = 2147483647u;
        /// <summary>
        /// Filters currently switched on. Guarded by locking on the set itself. Breakpoints with a
        /// location that matches one of them get stopScope as their Filter.
        /// </summary>
        HashSet<BreakpointFilter> activeFilters = new HashSet<BreakpointFilter>();
        /// <summary>
        /// One shared filter instance assigned to matching breakpoints. SetActiveFilters compares
        /// Filter against it by reference, so it must stay the same object.
        /// </summary>
        readonly LocationFilter stopScope = new NullLocationFilter();

        /// <summary>
        /// All three events route add and remove through UpdateHandler, so subscribing from any
        /// thread never loses a concurrent subscription.
        /// </summary>
        public event BreakpointsChangedHandler BreakpointsUpdated
        {
            add { UpdateHandler(ref breakpointsChanged, value, true); }
            remove { UpdateHandler(ref breakpointsChanged, value, false); }
        }

        public event Action<BreakpointRequest, Breakpoint2> BreakpointCreated
        {
            add { UpdateHandler(ref breakpointCreated, value, true); }
            remove { UpdateHandler(ref breakpointCreated, value, false); }
        }

        public event EventHandler<BreakpointChangedEventArgs> BreakpointChanged
        {
            add { UpdateHandler(ref breakpointChanged, value, true); }
            remove { UpdateHandler(ref breakpointChanged, value, false); }
        }

        /// <summary>
        /// Lock-free compare-and-swap loop. It combines or removes the delegate against a snapshot
        /// of the field, then stores the result only if the field still holds that snapshot. If
        /// another thread changed the field in between, CompareExchange returns the newer value and
        /// the loop retries from it. Removing the last handler leaves the field null.
        /// </summary>
        static void UpdateHandler<T>(ref T field, T value, bool add) where T : class
        {
            T current = field;
            T previous;
            do
            {
                previous = current;
                Delegate combined = add ? Delegate.Combine(previous as Delegate, value as Delegate) : Delegate.Remove(previous as Delegate, value as Delegate);
                current = Interlocked.CompareExchange(ref field, (T)(object)combined, previous);
            } while (!ReferenceEquals(current, previous));
        }

        /// <summary>
        /// Hooks the owner's log and stop-preparing events, so OnGdbOutput sees every output line
        /// and OnStopped runs before each stop is reported.
        /// </summary>
        internal BreakpointManager(GdbSession2 owner)
        {
            Owner = owner;

            Owner.LogWritten += OnGdbOutput;
            Owner.StopPreparing += OnStopped;
        }

        /// <summary>
        /// Runs while a stop is being prepared. It decides which breakpoint, if any, caused the
        /// stop and writes the result back into context (Number, Reason, Description, Extra). Work
        /// that needs further GDB commands is moved to new threads. Each of those threads gets a
        /// hold from inferior.CreateHold, so the stop is not completed until it finishes.
        /// </summary>
        void OnStopped(ResponseSession session, StopContext context)
        {
            UpdateContext update = new UpdateContext();
            update.manager = this;
            update.target = session;
            MiResponse frameLocation = context.Notification;
            InferiorContext inferior = context.Session;
            GDBController.KnownStopReason stopReason = context.Reason;
            // Takes a snapshot of the libraries reported since the last stop and clears the shared
            // list, so each library is handed to exactly one update.
            update.updates = Owner.loadedLibraries.ToArray();
            Owner.loadedLibraries.Clear();

            // A shared-library stop is recognised either from the reason GDB gave or from
            // stopCounter being 1, meaning exactly one output line has followed GDB's
            // shared-library message.
            if (stopCounter == 1 || stopReason == GDBController.KnownStopReason.SharedLibraryEvent)
            {
                PendingUpdate pending = new PendingUpdate { context = update };
                // A Number of -1 means the stop carried no breakpoint, and that is passed to the
                // hold as its flag.
                bool noBreakpoint = context.Number == -1;
                pending.completion = inferior.CreateHold(noBreakpoint);
                new Thread(pending.Apply).Start();
            }
            else if (update.updates.Length != 0)
            {
                new Thread(new DeferredUpdate { context = update, completion = inferior.CreateHold(false) }.Apply).Start();
            }

            sharedLibraryTracker.StartLoad(inferior, Owner);

            int bpNumber = -1;

            // A code breakpoint stop already carries its number. For a data breakpoint, the number
            // has to be found in the notification's results.
            if (stopReason == GDBController.KnownStopReason.Breakpoint && frameLocation != null && frameLocation.Results != null)
                bpNumber = context.Number;
            else if (stopReason == GDBController.KnownStopReason.DataBreakpoint && frameLocation != null && frameLocation.Results != null)
            {
                if (frameLocation?.Results != null)
                {
                    foreach (MiInstruction pair in frameLocation.Results.Items)
                    {
                        // Watchpoint results come under keys ending in "pt", such as "hw-awpt".
                        // The first such tuple that has a "number" field supplies the breakpoint
                        // number.
                        if (pair.Name.EndsWith("pt"))
                        {
                            if ((pair.Value as MiTuple)?["number"] != null)
                            {
                                bpNumber = ((MiTuple)pair.Value).GetInt("number", -1);
                                break;
                            }
                        }
                    }
                }
            }

            update.forced = false;

            // With UseUserDefinedBreakpointsOnly, a signal stop with no breakpoint number is
            // matched against known breakpoint addresses using frame.addr. On a match the stop is
            // reported as that breakpoint, and forced is set for the refresh check below.
            if (bpNumber == -1 && stopReason == GDBController.KnownStopReason.SignalReceived && Owner.UseUserDefinedBreakpointsOnly)
            {
                ulong pc;
                if (frameLocation?.Results != null && frameLocation.Results.TryGetULong("frame.addr", out pc))
                {
                    lock (breakpoints)
                    {
                        foreach (KeyValuePair<int, Breakpoint3> bp in breakpoints)
                        {
                            if (bp.Value.ContainsAddress(pc))
                            {
                                bpNumber = bp.Key;
                                context.Reason = GDBController.KnownStopReason.Breakpoint;
                                update.forced = true;
                                break;
                            }
                        }
                    }
                }
            }

            if (bpNumber != -1)
            {
                BreakpointUpdateContext bpContext = new BreakpointUpdateContext();
                bpContext.context = update;
                context.Number = bpNumber;
                bpContext.breakpoint = null;

                // Temporary breakpoints, and any hit whose disposition GDB reports as "del", are
                // removed from the table at this point, since GDB deletes them once they are hit.
                lock (breakpoints)
                {
                    breakpoints.TryGetValue(bpNumber, out bpContext.breakpoint);
                    string disposition = frameLocation?.GetValue("disp")?.AsString();
                    if (bpContext.breakpoint != null)
                    {
                        if (bpContext.breakpoint.IsTemporary || disposition == "del")
                            breakpoints.Remove(bpNumber);
                    }
                }

                // A number not in the table may belong to a syscall catchpoint. In that case the
                // stop is reported as a catchpoint named by its key. Either way the method ends
                // here, and Extra is left unset.
                if (bpContext.breakpoint == null)
                {
                    if (catchpoints.syscallCatchpoints != null)
                    {
                        foreach (KeyValuePair<string, Breakpoint3> pair in catchpoints.syscallCatchpoints)
                        {
                            if (pair.Value.Number == bpNumber)
                            {
                                context.Reason = GDBController.KnownStopReason.Catchpoint;
                                context.Description = "Catchpoint triggered: " + pair.Key;
                            }
                        }
                    }
                    return;
                }

                bpContext.breakpoint.IncrementHitCount();

                // A breakpoint that needs its state refreshed is handled on a separate thread that
                // holds the stop until it is done. Extra is not set on this path.
                if (bpContext.breakpoint.RequiresRefresh(bpContext.context.forced))
                {
                    new Thread(new NestedUpdateContext { updateContext = bpContext, completion = inferior.CreateHold(false) }.Run).Start();
                    return;
                }

                // Breakpoints whose status is not Normal go through ManualStopUpdate on a thread
                // that holds the stop, rather than being attached directly.
                if (bpContext.breakpoint.Status != BreakpointStatus.Normal)
                {
                    new Thread(new ManualStopUpdate { updateContext = bpContext, completion = inferior.CreateHold(false) }.Run).Start();
                    return;
                }

                // Only a normal, up-to-date breakpoint reaches this line. Attaching it here lets
                // whoever reports the stop see which breakpoint was hit.
                context.Extra = bpContext.breakpoint;
            }
        }

        /// <summary>
        /// Takes ownership of handle and disposes it when done. First it refreshes breakpoint
        /// addresses, then it asks PromptHandler for each loaded library whether to load its
        /// symbols.
        /// </summary>
        void OnSharedLibrariesLoaded(CompletionHandle handle, BreakpointUpdate[] updates)
        {
            using (handle)
            {
                NotifyBreakpointsUpdated(handle);
                var filter = Owner.PromptHandler;
                if (filter != null && updates != null)
                {
                    foreach (BreakpointUpdate library in updates)
                    {
                        if (library.IsLoaded && library.Path != null)
                        {
                            // GDB's command parser treats a backslash as an escape character, so
                            // each one is doubled: C:\lib\a.dll becomes C:\\lib\\a.dll.
                            if (filter.ShouldLoadSymbols(library.Path))
                                Owner.ExecuteCommandFormat("sharedlibrary {0}", new object[] { library.Path.Replace("\\", "\\\\") });
                            else
                                Owner.WriteLogEntry(GdbStreamKind.Log, "Skipping symbol loading for " + library.Path + " due to project configuration...");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Any exception from re-reading -break-list is swallowed, so a failed refresh only means
        /// no notification. Subscribers are called only when at least one breakpoint actually
        /// changed.
        /// </summary>
        public void NotifyBreakpointsUpdated(CompletionHandle handle)
        {
            List<Breakpoint2> updated = null;
            try
            {
                updated = LoadBreakpointsFromGdb();
            }
            catch
            {
            }

            if (!DataExtensions.IsNullOrEmpty(updated))
                breakpointsChanged?.Invoke(updated, handle, true);
        }

        /// <summary>
        /// With refresh set, it first updates locations from GDB (the changed list is discarded).
        /// It then returns a copy of the table taken under the lock, so callers can enumerate it
        /// freely.
        /// </summary>
        public Breakpoint2[] GetBreakpoints(bool refresh)
        {
            if (refresh)
                LoadBreakpointsFromGdb();

            lock (breakpoints)
                return breakpoints.Values.ToArray();
        }

        /// <summary>
        /// Returns the known breakpoints whose locations changed according to GDB's -break-list.
        /// When the settings mark breakpoint notifications as reliable, it returns an empty list
        /// without asking GDB. Entries whose numbers are not in the table are skipped.
        /// </summary>
        List<Breakpoint2> LoadBreakpointsFromGdb()
        {
            List<Breakpoint2> list = new List<Breakpoint2>();
            if (Owner.Settings.Features.ReliableBreakpointNotifications)
                return list;

            MiResponse result = Owner.ExecuteDoneCommand("-break-list", default(CommandOptions2));
            if (result == null)
                return list;

            IEnumerable bkpts = null;

            // The table normally comes as a list under BreakpointTable.body. If there is no body,
            // the entries are read from BreakpointTable as a tuple instead.
            MiValue body = result.GetValue("BreakpointTable.body");
            if (body is MiList)
                bkpts = ((MiList)body).Items;
            else if (body == null)
            {
                body = result.GetValue("BreakpointTable");
                if (body is MiTuple)
                    bkpts = ((MiTuple)body).Items;
            }

            if (bkpts != null)
            {
                List<MiInstruction> bkptList = new List<MiInstruction>();
                foreach (object o in bkpts)
                {
                    // Entries are normalised into name/value pairs. A bare tuple is wrapped with a
                    // null name, so it never counts as a "bkpt" head but can still serve as an
                    // extra location of a <MULTIPLE> breakpoint. Named entries are kept only when
                    // their value is a tuple.
                    MiInstruction oval = o as MiInstruction;
                    if (oval == null)
                    {
                        if (o is MiTuple)
                            bkptList.Add(new MiInstruction(null, (MiValue)o));
                    }
                    else if (oval.Value is MiTuple)
                    {
                        bkptList.Add(oval);
                    }
                }

                for (int i = 0; i < bkptList.Count; i++)
                {
                    MiTuple bkpt;
                    int n;
                    // ParseBreakpointLocations can move i past the extra location entries of a
                    // multi-location breakpoint. The loop's i++ then lands on the next "bkpt"
                    // entry.
                    BreakpointLocation[] addresses = ParseBreakpointLocations(bkptList, ref i, out bkpt, out n);

                    if (n != -1)
                    {
                        Breakpoint3 bp;
                        lock (breakpoints)
                        {
                            if (!breakpoints.TryGetValue(n, out bp))
                                continue;
                        }
                        // UpdateLocations reports whether anything changed, so only changed
                        // breakpoints end up in the returned list.
                        if (bp.UpdateLocations(addresses))
                            list.Add(bp);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Every output line, of any stream, increments stopCounter. The exact console record for
        /// GDB's shared-library stop message (with the ~ prefix, quotes and an escaped \n) resets
        /// it to 0. The line after that message raises it to 1.
        /// </summary>
        void OnGdbOutput(ResponseSession session, GdbEventTarget info, GdbStreamKind streamType, string str, object extraParam, DateTime time)
        {
            if (streamType == GdbStreamKind.Console && str == @"~""Stopped due to shared library event\n""")
            {
                stopCounter = 0;
                return;
            }
            stopCounter++;
        }

        void RaiseBreakpointChanged(Breakpoint3 breakpoint, bool enabled)
        {
            breakpointChanged?.Invoke(this, new BreakpointChangedEventArgs { Breakpoint = breakpoint, Kind = enabled ? BreakpointChangeKind.Enabled : BreakpointChangeKind.Disabled });
        }

        /// <summary>
        /// Creates a file/line breakpoint and, when it resolves to no address, falls back in steps.
        /// It tries the path translated by the owner, then that path's bare file name, and
        /// re-parses a symbol-style location once. On the first attempt with UseRelativePathsOnly,
        /// it tries the bare file name of the full path. Each failed unresolved breakpoint is
        /// deleted before the next try. Exceptions from CreateBreakpoint reach the caller.
        /// </summary>
        public Breakpoint2 SetBreakpoint(string location, int line, string condition, bool allowRetry = true, bool isCatchpoint = false)
        {
            using (CompletionHandle consoleHandle = Owner.TryAcquireSession(Owner.AsyncSupportsBreakpoints))
            {
                int retryCount = 0;
                while (true)
                {
                    Breakpoint2 bp = CreateBreakpoint(new BreakpointRequest(location, line) { IsCatchpoint = isCatchpoint }, condition);
                    if (!allowRetry || (bp != null && bp.HasLocations))
                        return bp;

                    // With no session handle acquired, no retry is attempted and the unresolved
                    // breakpoint is returned as it is.
                    if (consoleHandle == null)
                        return bp;

                    string translatedPath = Owner.TranslatePath(location);
                    if (translatedPath != null)
                    {
                        if (bp != null)
                            DeleteBreakpoint(bp);

                        // Recursive calls pass allowRetry as false, so each fallback is tried once
                        // without nesting further. For example, /work/src/main.c is tried first,
                        // then main.c.
                        bp = SetBreakpoint(translatedPath, line, condition, false, isCatchpoint);
                        if (bp != null && bp.HasLocations)
                            return bp;

                        if (bp != null)
                            DeleteBreakpoint(bp);

                        //Try to set the breakpoint using its name alone
                        bp = SetBreakpoint(Path.GetFileName(translatedPath), line, condition, false, false);
                        // The warning is written only once, the first time the name-only form
                        // succeeds. After that, warnedShortNames stays set.
                        if (!warnedShortNames && bp != null && bp.HasLocations)
                        {
                            Owner.WriteLog("Warning: your GDB did not accept a breakpoint in " + translatedPath + ", but accepted it using the name-only syntax (" + Path.GetFileName(translatedPath) + "). ", true, GdbStreamKind.Warning, null, DateTime.MinValue);
                            Owner.WriteLog(ProductName + " will now use short file names instead of full paths to set breakpoints.", true, GdbStreamKind.Warning, null, DateTime.MinValue);
                            Owner.WriteLog("This might cause strange bugs if you have multiple files with the same name in different directories.", true, GdbStreamKind.Warning, null, DateTime.MinValue);
                            Owner.WriteLog("Please consider updating the GDB executable in your toolchain/system.", true, GdbStreamKind.Warning, null, DateTime.MinValue);
                            warnedShortNames = true;
                        }
                        return bp;
                    }

                    // TryParseSymbolLine may rewrite location. On success the loop runs again with
                    // the rewritten location, and retryCount then blocks a second rewrite.
                    if (retryCount == 0 && Owner.TryParseSymbolLine(ref location))
                    {
                        if (bp != null)
                            DeleteBreakpoint(bp);
                    }
                    else
                    {
                        //As a last resort try to set the breakpoint using the file name alone
                        if (retryCount == 0 && Owner.Settings.UseRelativePathsOnly)
                        {
                            translatedPath = PathUtil2.ToFullPath(location);
                            if (bp != null)
                                DeleteBreakpoint(bp);
                            bp = SetBreakpoint(Path.GetFileName(translatedPath), line, condition, false, false);
                        }
                        return bp;
                    }

                    retryCount++;
                }
            }
        }

        /// <summary>
        /// Returns false only for objects that are not Breakpoint3. When neither the ignore count
        /// nor the skip mode changed, nothing is sent to GDB. Otherwise both values are stored and
        /// applied under a session hold.
        /// </summary>
        public bool ApplyBreakpointSettings(Breakpoint2 breakpoint, SkipCountMode mode, int count)
        {
            Breakpoint3 bp = breakpoint as Breakpoint3;
            if (bp == null)
                return false;

            if (bp.IgnoreCount == count && bp.SkipMode == mode)
                return true;

            bp.IgnoreCount = count;
            bp.SkipMode = mode;

            using (Owner.TryAcquireSession(Owner.AsyncSupportsBreakpoints))
                bp.ApplySkipCount(Owner);

            return true;
        }

        /// <summary>
        /// Does nothing for a null or empty list, or when there are no subscribers. Otherwise it
        /// raises the event with a session handle that is disposed afterwards.
        /// </summary>
        public void InvokeBreakpointsUpdated(List<Breakpoint2> breakpoints, bool lockConsole = true)
        {
            if (breakpoints == null || breakpoints.Count <= 0 || breakpointsChanged == null)
                return;

            using (CompletionHandle handle = Owner.TryAcquireSession(lockConsole))
                breakpointsChanged.Invoke(breakpoints, handle, true);
        }

        /// <summary>
        /// Runs GDB's sharedlibrary command with a temporary subscriber, so breakpoint updates
        /// raised while the command runs are collected. It then reloads the table, notifies
        /// subscribers and returns the union of both lists. updated stays null when there are no
        /// owner options.
        /// </summary>
        public void RefreshSharedLibraryBreakpoints(out List<Breakpoint2> updated)
        {
            if (Owner == null || Owner.Options == null)
            {
                updated = null;
                return;
            }

            using (Owner.TryAcquireSession(false))
            {
                SharedLibraryCollector collector = new SharedLibraryCollector();
                collector.collected = new List<Breakpoint2>();
                BreakpointsChangedHandler handler = collector.OnBreakpointsUpdated;
                Owner.Options.BreakpointsUpdated += handler;
                Owner.ExecuteCommandFormat("sharedlibrary", new object[0]);
                Owner.Options.BreakpointsUpdated -= handler;

                // Reloading goes through the manager held in Owner.Options, the same object whose
                // event was subscribed above.
                updated = Owner.Options.LoadBreakpointsFromGdb();
                InvokeBreakpointsUpdated(updated, true);

                // Distinct removes breakpoints reported by both the event and the reload, so each
                // appears once.
                if (collector.collected.Count > 0)
                    updated = updated.EnsureNotNull().Concat(collector.collected).Distinct().ToList();
            }
        }

        /// <summary>
        /// Moves a file/line breakpoint to another file. It creates a fresh GDB breakpoint from the
        /// edited request, swaps state with it and deletes the other object. With no
        /// changedBreakpoints list, subscribers are told immediately; otherwise the breakpoint is
        /// appended to the caller's batch.
        /// </summary>
        public void MoveBreakpoint(Breakpoint2 breakpoint, string newFile, List<Breakpoint2> changedBreakpoints)
        {
            if (breakpoint == null || breakpoint.Request2.Kind != BreakpointKind.FileLine)
                throw new ArgumentException("The specified breakpoint cannot be moved.");

            Breakpoint3 bp = breakpoint as Breakpoint3;
            if (bp == null)
                throw new Exception("Invalid breakpoint object");

            // The request is read, its File changed and then assigned back, so the new file
            // reaches Request2 before CreateBreakpoint reads it.
            BreakpointRequest request = bp.Request2;
            request.File = newFile;
            bp.Request2 = request;

            Breakpoint2 newBreakpoint = CreateBreakpoint(breakpoint.Request2, null);
            if (newBreakpoint == null)
                throw new Exception("Failed to create a new breakpoint");

            ((Breakpoint3)breakpoint).SwapWith((Breakpoint3)newBreakpoint);
            DeleteBreakpoint(newBreakpoint);

            if (breakpointsChanged != null)
            {
                if (changedBreakpoints == null)
                {
                    using (CompletionHandle handle = Owner.TryAcquireSession(true))
                        breakpointsChanged.Invoke(new List<Breakpoint2> { breakpoint }, handle, true);
                }
                else
                    changedBreakpoints.Add(breakpoint);
            }
        }

        /// <summary>
        /// An offset of 0 passes location unchanged. Otherwise an address expression is built, for
        /// example location "main" with offset 8 gives "*main+8".
        /// </summary>
        public Breakpoint2 SetBreakpointAtOffset(string location, int offset)
        {
            if (offset == 0)
                return CreateBreakpoint(new BreakpointRequest(location) { IsCatchpoint = true }, null);
            else
                return CreateBreakpoint(new BreakpointRequest(string.Format("*{0}+{1}", location, offset)) { IsCatchpoint = true }, null);
        }

        public Breakpoint2 SetBreakpointAtAddress(ulong address, bool temporary = false, bool isCatchpoint = false)
        {
            return CreateBreakpoint(new BreakpointRequest(address) { Temporary = temporary, IsCatchpoint = isCatchpoint }, null);
        }

        /// <summary>
        /// Turns any failure into null plus the exception message. This includes the breakpoint
        /// limit, a session that is not accepting commands, and GDB errors.
        /// </summary>
        public Breakpoint2 TrySetBreakpoint(string location, out string errorMessage, bool hardware = false, bool temporary = false)
        {
            try
            {
                errorMessage = null;
                return CreateBreakpoint(new BreakpointRequest(location) { Hardware = hardware, Temporary = temporary }, null);
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return null;
            }
        }

        public Breakpoint2 SetBreakpointByLocation(string location, bool isCatchpoint = false)
        {
            return CreateBreakpoint(new BreakpointRequest(location) { IsCatchpoint = isCatchpoint }, null);
        }

        /// <summary>
        /// Starting at i, finds the next "bkpt" entry with a number and returns its addresses, with
        /// n set to that number. It returns null with a valid n when the breakpoint has no address
        /// yet. When the list runs out, it returns null with n = -1 and bkpt null. The value
        /// ulong.MaxValue in "addr" is not treated as an address.
        /// </summary>
        static BreakpointLocation[] ParseBreakpointLocations(List<MiInstruction> bkptList, ref int i, out MiTuple bkpt, out int n)
        {
            while (i < bkptList.Count)
            {
                MiInstruction mnode = bkptList[i];
                if (mnode.Name == "bkpt")
                {
                    bkpt = mnode.Value as MiTuple;
                    if (bkpt != null)
                    {
                        n = bkpt.GetInt("number", -1);
                        if (n != -1)
                        {
                            ulong addr;
                            if (bkpt.TryGetULong("addr", out addr) && addr != ulong.MaxValue)
                                return new[] { new BreakpointLocation(addr, bkpt) };

                            // A <MULTIPLE> breakpoint lists its locations as the entries that
                            // follow it. They are collected until the next "bkpt" entry, and i
                            // then steps back by one so the caller's i++ reaches that entry. For
                            // [bkpt 1, loc 1.1, loc 1.2, bkpt 2] starting at 0, i ends at 2 and
                            // the caller moves to 3.
                            if (bkpt.GetString("addr") == "<MULTIPLE>")
                            {
                                var result = new List<BreakpointLocation>();
                                i++;
                                while (i < bkptList.Count)
                                {
                                    var nextNode = bkptList[i];
                                    if (nextNode.Name == "bkpt")
                                    {
                                        i--;
                                        break;
                                    }
                                    MiTuple addrNode = nextNode.Value as MiTuple;
                                    if (addrNode != null && addrNode.TryGetULong("addr", out addr))
                                        result.Add(new BreakpointLocation(addr, addrNode));
                                    i++;
                                }

                                // When no following entries held addresses, the locations are read
                                // from a "locations" list nested inside the bkpt tuple instead.
                                if (result.Count == 0)
                                {
                                    //Process nested subnodes
                                    foreach (var subnode in bkpt.GetList("locations").EnsureNotNull().OfType<MiTuple>())
                                        if (subnode.TryGetULong("addr", out addr))
                                            result.Add(new BreakpointLocation(addr, subnode));
                                }

                                if (result.Count > 0)
                                    return result.ToArray();
                            }

                            // A watchpoint on a raw address has "what" in the form *address. That
                            // address becomes its single location, with no tuple attached.
                            if (bkpt.GetString("type")?.Contains("watchpoint") ?? false)
                            {
                                var what = bkpt.GetString("what");
                                if (what?.StartsWith("*") == true && GDBController.GDBWorkaroundDatabase.ParseAddr(what.Substring(1), out addr))
                                    return new[] { new BreakpointLocation(addr, null) };
                            }
                            return null;
                        }
                    }
                }

                i++;
            }

            n = -1;
            bkpt = null;
            return null;
        }

        /// <summary>
        /// A missing "line" field gives -1.
        /// </summary>
        static RawSourceLocation ToSourceLocation(MiTuple tuple)
        {
            string f = tuple.GetString("fullname");
            int l = tuple.GetInt("line", -1);
            return new RawSourceLocation(f, l);
        }

        /// <summary>
        /// Sends the request to GDB, checks the reply and records the new Breakpoint3 under its
        /// number, replacing any entry with that number. It throws when the configured limit is
        /// reached, when the owner is not accepting commands, or when GDB's reply is missing or
        /// reports neither done nor breakpoint-created.
        /// </summary>
        Breakpoint2 CreateBreakpoint(BreakpointRequest bpParams, string condition = null)
        {
            if (Owner.Settings.MaxBreakpointLimit > 0 && breakpoints.Count >= Owner.Settings.MaxBreakpointLimit)
                throw new Exception("User-defined breakpoint limit exceeded. Please remove some breakpoints or adjust the limit via Advanced GDB Settings page.");

            if (!Owner.IsAccepting)
                throw new OperationCanceledException();

            using (Owner.TryAcquireSession(Owner.AsyncSupportsBreakpoints))
            {
                // Once expandState is off for the session, requests are sent with Pending cleared.
                if (!Owner.expandState.Value)
                    bpParams.Pending = false;

                MiResponse result;
                // A pending command stored in activeScope is consumed at most once. Exchange swaps
                // in null, so only one caller gets its result, and every other caller sends
                // CommandText itself.
                PendingBreakpointCommand pending = Interlocked.Exchange(ref activeScope, null);
                if (pending != null)
                    result = pending.GetResult();
                else
                    result = Owner.ParseResult(Owner.ExecuteMi(bpParams.CommandText, default(CommandOptions2)), true, false);

                if (Owner.expandState.Value && result != null && result.RecordClass == "error" && result.Results != null)
                {
                    string m = result.Results.GetString("msg");
                    // If GDB rejects an option while Pending is set, expandState is turned off for
                    // the rest of the session and the command is resent once with Pending cleared.
                    if (m != null && m.Contains("Unknown option") && bpParams.Pending)
                    {
                        Owner.expandState.Value = false;
                        bpParams.Pending = false;
                        result = Owner.ParseResult(Owner.ExecuteMi(bpParams.CommandText, default(CommandOptions2)), true, false);
                    }
                }

                if (result == null)
                    throw new Exception("The GDB session did not accept the breakpoint command");

                if (result.RecordClass != "done" && result.RecordClass != "breakpoint-created" || result.Results == null)
                    throw new ThrowingGdbOutputException("Failed to create a breakpoint", result);

                Breakpoint3 bp;
                if (bpParams.IsWatch)
                {
                    MiTuple node = null;
                    if (result?.Results != null)
                    {
                        foreach (MiInstruction pair in result.Results.Items)
                        {
                            // Watchpoint replies name their tuple with a key ending in "pt". The
                            // last such tuple that has a "number" field is used.
                            if (pair.Name.EndsWith("pt"))
                            {
                                if ((pair.Value as MiTuple)?["number"] != null)
                                    node = (MiTuple)pair.Value;
                            }
                        }
                    }

                    if (node == null)
                        throw new Exception("Data breakpoint command did not return a 'hw-awpt' parameter");

                    int n = node.GetInt("number", -1);
                    if (n == -1)
                        throw new Exception("Data breakpoint command did not return a breakpoint number");

                    BreakpointLocation[] addrList = null;

                    ulong addr;
                    var exp = node.GetString("exp");
                    // An address watch has an expression like "*0x20001000", which is parsed as
                    // hex into the single location 0x20001000. Other expressions leave the address
                    // list null. Watchpoints are always recorded as enabled.
                    if (exp != null && exp.StartsWith("*0x") && ulong.TryParse(exp.Substring(3), NumberStyles.HexNumber, null, out addr))
                        addrList = new[] { new BreakpointLocation(addr, null) };

                    bp = new Breakpoint3(this, n, addrList, bpParams, condition, true);
                }
                else
                {
                    int i = 0;
                    MiTuple bkpt;
                    int n;
                    var addrList = ParseBreakpointLocations(result.Results.Items, ref i, out bkpt, out n);
                    if (bkpt == null || n == -1)
                        throw new Exception("The breakpoint command did not return a breakpoint number");

                    // A software breakpoint with an address that matches one of the filters is
                    // deleted in GDB and requested again as hardware. The second call has Hardware
                    // set, so the recursion stops after one level.
                    if (!bpParams.Hardware && AnyFilterMatches(addrList))
                    {
                        Owner.ExecuteMi(string.Format("-break-delete {0}", n), default(CommandOptions2));
                        bpParams.Hardware = true;
                        return CreateBreakpoint(bpParams, condition);
                    }

                    bp = new Breakpoint3(this, n, addrList, bpParams, condition, bkpt.GetString("enabled") != "n");
                }

                lock (breakpoints)
                    breakpoints[bp.Number] = bp;

                breakpointCreated?.Invoke(bpParams, bp);

                // Breakpoints with any location covered by an active filter get the shared
                // stopScope filter. The outer break runs as soon as one location matches.
                lock (activeFilters)
                {
                    bool matchesFilter = false;
                    foreach (BoundLocation location in bp.Locations.EnsureNotNull())
                    {
                        foreach (BreakpointFilter filter in activeFilters)
                        {
                            if (filter.Matches(location.Address))
                            {
                                matchesFilter = true;
                                break;
                            }
                        }
                        if (matchesFilter)
                            break;
                    }

                    if (matchesFilter)
                        bp.Filter = stopScope;
                }

                return bp;
            }
        }

        /// <summary>
        /// Reads the filters list once into a local, then returns true on the first location/filter
        /// match. A null list or null locations gives false.
        /// </summary>
        bool AnyFilterMatches(BreakpointLocation[] locations)
        {
            List<BreakpointFilter> currentFilters = filters;
            if (currentFilters == null || locations == null)
                return false;

            foreach (var location in locations)
                foreach (var filter in currentFilters)
                    if (filter.Matches(location.address))
                        return true;

            return false;
        }

        /// <summary>
        /// Adds the given filters to the active set or removes them from it. Every breakpoint that
        /// has a location covered by one of those filters, and whose Filter is not already the
        /// target, is switched to stopScope when enabling or to null when disabling. Subscribers
        /// are then notified. Filter assignment happens outside the dictionary lock.
        /// </summary>
        public void SetActiveFilters(bool enabled, IEnumerable<BreakpointFilter> changedFilters)
        {
            List<Breakpoint3> changedBreakpoints = new List<Breakpoint3>();
            lock (activeFilters)
            {
                foreach (var filter in changedFilters)
                {
                    if (enabled)
                        activeFilters.Add(filter);
                    else
                        activeFilters.Remove(filter);
                }
            }

            LocationFilter newFilter = enabled ? stopScope : null;
            lock (breakpoints)
            {
                foreach (var bp in breakpoints.Values)
                {
                    if (!ReferenceEquals(bp.Filter, newFilter))
                    {
                        bool matchesFilter = false;

                        foreach (BoundLocation location in bp.Locations.EnsureNotNull())
                        {
                            foreach (var filter in changedFilters)
                            {
                                if (filter.Matches(location.Address))
                                {
                                    matchesFilter = true;
                                    break;
                                }
                            }
                        }

                        if (matchesFilter)
                            changedBreakpoints.Add(bp);
                    }
                }
            }

            foreach (var bp in changedBreakpoints)
                bp.Filter = newFilter;

            InvokeBreakpointsUpdated(changedBreakpoints.Cast<Breakpoint2>().ToList(), true);
        }

        /// <summary>
        /// Sends -break-enable or -break-disable for id, for example "-break-disable 4". It returns
        /// false in fake loading mode or when GDB does not answer done, and throws for a null or
        /// blank id.
        /// </summary>
        bool SetBreakpointEnabled(string id, bool enable)
        {
            if (Owner.FakeLoadingMode)
                return false;

            if (string.IsNullOrEmpty(id?.Trim()))
                throw new Exception("Invalid breakpoint ID");

            if (Owner.ParseResult(Owner.ExecuteFormattedHeld(Owner.AsyncSupportsBreakpoints, "-break-{0}able {1}", new object[] { enable ? "en" : "dis", id }), true, false)?.RecordClass != "done")
                return false;

            return true;
        }

        /// <summary>
        /// Disables all the given breakpoints in a single command, for example numbers 3 and 7 give
        /// "-break-disable 3 7". The returned object re-enables them when disposed, so it suits a
        /// using block.
        /// </summary>
        internal IDisposable DisableBreakpoints(Breakpoint2[] bps)
        {
            DisableScope scope = new DisableScope();
            scope.manager = this;
            scope.numbers = string.Join(" ", bps.ArraySelect(p => p.Number.ToString()));
            Owner.ExecuteDoneCommand("-break-disable " + scope.numbers, default(CommandOptions2));
            return new ActionDisposable(scope.Reenable);
        }

        /// <summary>
        /// In fake loading mode it reports success without contacting GDB. Otherwise the breakpoint
        /// is dropped from the table and the Deleted event raised only after GDB answers done. Any
        /// other reply leaves the table unchanged and returns false.
        /// </summary>
        public bool DeleteBreakpoint(Breakpoint2 b)
        {
            if (Owner.FakeLoadingMode)
                return true;

            MiResponse result = Owner.ParseResult(Owner.ExecuteFormattedHeld(Owner.AsyncSupportsBreakpoints, "-break-delete {0}", new object[] { b.Number }), true, false);

            if (result == null)
                return false;
            if (result.RecordClass != "done")
                return false;

            lock (breakpoints)
                breakpoints.Remove(b.Number);

            breakpointChanged?.Invoke(this, new BreakpointChangedEventArgs { Breakpoint = b, Kind = BreakpointChangeKind.Deleted });
            return true;
        }

        /// <summary>
        /// A bare hex address gets a * prefix, so the memory at that address is watched. Write-only
        /// is the default kind, which also covers the case where neither read nor write is set.
        /// Read plus write gives an access watch, and read alone a read watch.
        /// </summary>
        public Breakpoint2 SetBreakpointWithKind(string expression, bool read, bool write)
        {
            if (expression.StartsWith("0x"))
                expression = "*" + expression;

            BreakpointKind kind = BreakpointKind.WriteWatch;
            if (read && write)
                kind = BreakpointKind.AccessWatch;
            else if (read)
                kind = BreakpointKind.ReadWatch;

            return CreateBreakpoint(new BreakpointRequest { Expression = expression, Kind = kind, IsCatchpoint = true }, null);
        }

        /// <summary>
        /// Takes the update as object state, so it can run as a thread or pool callback. state must
        /// be a BreakpointUpdate, or the cast throws.
        /// </summary>
        internal void OnSharedLibraryEvent(object state)
        {
            Owner.OnAttached();
            sharedLibraryTracker.ApplyUpdate((BreakpointUpdate)state);
        }

        public bool HasEnabledBreakpoints()
        {
            lock (breakpoints)
            {
                int count = 0;
                foreach (KeyValuePair<int, Breakpoint3> pair in breakpoints)
                {
                    if (!ReferenceEquals(pair.Value, Owner.cachedEntry))
                    {
                        if (pair.Value.HasLocations)
                            return false;
                        count++;
                    }
                }

                return count != 0;
            }
        }

        public bool HasBreakpoints
        {
            get
            {
                lock (breakpoints)
                    return breakpoints.Values.Any(bp => bp.HasFilter);
            }
        }

        /// <summary>
        /// Returns each enabled breakpoint whose filtered locations include exactly this address.
        /// The inner break adds a breakpoint at most once even when several of its ranges start
        /// there.
        /// </summary>
        public List<Breakpoint2> GetBreakpointsForAddress(ulong address)
        {
            List<Breakpoint2> result = new List<Breakpoint2>();
            lock (breakpoints)
            {
                foreach (KeyValuePair<int, Breakpoint3> pair in breakpoints)
                {
                    if (pair.Value.IsEnabled)
                    {
                        AddressRange[] ranges = pair.Value.FilteredLocations;
                        if (ranges != null)
                        {
                            foreach (AddressRange range in ranges)
                            {
                                if (range.Address == address)
                                {
                                    result.Add(pair.Value);
                                    break;
                                }
                            }
                        }
                    }
                }
                return result;
            }
        }
    }
}
