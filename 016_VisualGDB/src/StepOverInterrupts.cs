/*
 * Toggle that mirrors the debug session's step-over-interrupts flag. Assigning SessionWrapper
 * moves the ConnectionStatesChanged subscription from the old session to the new one and resyncs
 * the check mark at once. Execute flips the session flag and the check mark together.
 */
using System;

partial class AddIn
{
    internal class StepOverInterrupts : ContextCommandBase
    {
        private GdbCompletionHost _SessionWrapper;
        private AddIn Instance;
        public StepOverInterrupts(AddIn parent) : base(parent.Package, ContextCommandId.StepOverInterrupts)
        {
            Instance = parent;
            // Starts checked until a session is assigned.
            this.Checked = true;
        }

        /// <summary>
        /// The handler is called with nulls right after the swap to resync Checked. With no
        /// session, Checked becomes false.
        /// </summary>
        public GdbCompletionHost SessionWrapper { get { return _SessionWrapper; } set { var cur = _SessionWrapper; if (cur != null) cur.ConnectionStatesChanged -= Value_StepOverInterruptsChanged; _SessionWrapper = value; if (value != null) value.ConnectionStatesChanged += Value_StepOverInterruptsChanged; Value_StepOverInterruptsChanged(null, null); } }
        private void Value_StepOverInterruptsChanged(object sender, EventArgs e)
        {
            Checked = SessionWrapper?.StepOverInterrupts == true;
        }

        public override void Execute(object obj)
        {
            // Does nothing when no session is assigned.
            if (SessionWrapper is GdbCompletionHost w)
                w.StepOverInterrupts = Checked = !w.StepOverInterrupts;
        }

        protected override bool IsVisible(object contextObj, ref bool enabled)
        {
            // Shown only when the debug session says how to keep interrupts from running (its StepContext).
            return SessionWrapper?.Context?.Configuration?.StepContext != null;
        }
    }
}
