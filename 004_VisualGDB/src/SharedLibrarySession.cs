/*
 * Runs a GDB session for shared-library debugging. WriteLog inspects each logged console line
 * before passing it to the base class and stores the process id GDB reports switching to.
 * ParseLibraryEvent turns =shlibs-added records into library-load updates. InterruptTargetCommand
 * uses the stored process id to run kill -s INT through a ProcessController.
 */
using GDBController;
using System;
using System.Collections.Generic;
using System.Threading;
using VisualGDB.Backend;
using VisualGDBExtensibility;

public partial class SharedLibrarySession : GdbSession2 {
    /// <summary>
    /// The process GDB last reported switching to ("[Switching to process N ...]").
    /// </summary>
    int processId;

    public SharedLibrarySession(GDBController.GDBSettings a) : base(a, RegularExpressionCollection.BuildGDBSessionProfile()) {
        this.StartKeepAlive(500);
    }

    /// <summary>
    /// For example, ~"[Switching to process 1234 thread 0x1a03] gives "1234", the text between the
    /// prefix and the next space. A line with no space after the prefix is ignored.
    /// </summary>
    protected override void WriteLog(string b, bool c, GdbStreamKind d, object e, DateTime a) {
        string prefix = "~\"[Switching to process ";
        if (d == GdbStreamKind.Console && b != null && b.StartsWith(prefix)) {
            int num = b.IndexOf(' ', prefix.Length);
            if (num != -1) {
                // A failed parse sets processId to 0, and Execute then refuses to interrupt.
                int.TryParse(b.Substring(prefix.Length, num - prefix.Length), out this.processId);
            }
        }
        base.WriteLog(b, c, d, e, a);
    }

    /// <summary>
    /// Only =shlibs-added records produce an update; every other line, or any parse exception,
    /// returns null.
    /// </summary>
    protected override BreakpointUpdate ParseLibraryEvent(string line) {
        MiOutput.MiResponse record;
        BreakpointUpdate result;
        try {
            if (line.StartsWith("=shlibs-added")) {
                record = this.ParseRecord(line, true, false);
                if (record == null || record.Results == null) {
                    result = null;
                } else {
                    BreakpointUpdate update = new BreakpointUpdate();
                    update.IsLoaded = true;
                    update.Path = record.Results.GetString("shlib-info.path");
                    ulong value = 0uL;
                    // The loaded address is preferred, and dyld-addr is used when it is missing. A
                    // value of 0 leaves BaseAddress null.
                    if (!record.Results.TryGetULong("shlib-info.loaded_addr", out value)) {
                        record.Results.TryGetULong("shlib-info.dyld-addr", out value);
                    }
                    if (value != 0uL) {
                        update.BaseAddress = new ulong?(value);
                    }
                    update.SymbolPath = record.Results.GetString("shlib-info.dsym-objpath");
                    // Symbols count as loaded exactly when a dSYM object path is present.
                    update.SymbolsLoaded = (update.SymbolPath != null);
                    result = update;
                }
            } else {
                result = null;
            }
        } catch {
            result = null;
        }
        return result;
    }


    public override List<GdbDebugger.SharedLibrary2> ListModules() {
        return null;
    }

    public partial class InterruptTargetCommand : InterruptCommandBase {
        public InterruptTargetCommand(SharedLibrarySession session, ProcessController controller) {
            c = session;
            this.b = controller;
        }

        public bool CanExecute {
            get {
                return true;
            }
        }

        /// <summary>
        /// Returns false until a process id has been seen. True only means the signal is being sent
        /// on a new thread, and its outcome is not reported back.
        /// </summary>
        public bool Execute(ICommandSource navigateTo, bool showMessageBoxes) {
            if (c == null || c.processId == 0 || this.b == null) {
                return false;
            }
            new Thread(new ThreadStart(this.SendInterrupt)).Start();
            return true;
        }

        /// <summary>
        /// For example, with processId 1234 this runs "kill -s INT 1234".
        /// </summary>
        private void SendInterrupt() {
            this.b.z1("kill", "-s INT " + c.processId.ToString(), null, null, null, -1, default(CommandFlags));
        }
    }
}
