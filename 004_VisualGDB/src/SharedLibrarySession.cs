using GDBController;
using System;
using System.Collections.Generic;
using System.Threading;
using VisualGDB.Backend;
using VisualGDBExtensibility;

public partial class SharedLibrarySession : GdbSession {
    public SharedLibrarySession(GDBController.GDBSettings a) : base(a, RegularExpressionCollection.BuildGDBSessionProfile()) {
        this.u5(500);
    }

    protected override void OnAsyncRecord(string b, bool c, LogLevel d, object e, DateTime a) {
        string prefix = "~\"[Switching to process ";
        if (d == LogLevel.k && b != null && b.StartsWith(prefix)) {
            int num = b.IndexOf(' ', prefix.Length);
            if (num != -1) {
                int.TryParse(b.Substring(prefix.Length, num - prefix.Length), out this.a);
            }
        }
        base.OnAsyncRecord(b, c, d, e, a);
    }

    protected override BreakpointUpdate ParseLibraryRecord(string line) {
        MiOutput.MiRecord record;
        BreakpointUpdate result;
        try {
            if (line.StartsWith("=shlibs-added")) {
                record = this.d5(line, true, false);
                if (record == null || record.c == null) {
                    result = null;
                } else {
                    BreakpointUpdate update = new BreakpointUpdate();
                    update.f = true;
                    update.e = record.c.g("shlib-info.path");
                    ulong value = 0uL;
                    if (!record.c.dpf("shlib-info.loaded_addr", out value)) {
                        record.c.dpf("shlib-info.dyld-addr", out value);
                    }
                    if (value != 0uL) {
                        update.g = new ulong?(value);
                    }
                    update.c = record.c.g("shlib-info.dsym-objpath");
                    update.b = (update.c != null);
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


    public override List<DebugModel.BreakpointInfo> GetModules() {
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

        public bool Execute(CommandContext navigateTo, bool showMessageBoxes) {
            if (c == null || c.a == 0 || this.b == null) {
                return false;
            }
            new Thread(new ThreadStart(this.SendInterrupt)).Start();
            return true;
        }

        private void SendInterrupt() {
            this.b.z1("kill", "-s INT " + c.a.ToString(), null, null, null, -1, default(CommandFlags));
        }
    }
}
