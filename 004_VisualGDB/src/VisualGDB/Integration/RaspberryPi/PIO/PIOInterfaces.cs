using System.Linq;
using VisualGDB.Backend.Subsystems.Debugging;

namespace VisualGDB.Integration.RaspberryPi.PIO
{
    /// <summary>
    /// Basic status line for the PIO overlay.
    /// </summary>
    public struct PIOStatusLine
    {
        public PIOStatusLine(string label1, PIOIcon icon, string label2, string label3 = null)
        {
            Label1 = label1;
            Icon = icon;
            Label2 = label2;
            Label3 = label3;
        }

        public string Label1 { get; }
        public PIOIcon Icon { get; }
        public string Label2 { get; }
        public string Label3 { get; }
    }

    /// <summary>
    /// Indicates the current state of the PIO and its interactions with the CPU
    /// </summary>
    public struct PIOState
    {
        /// <summary>
        /// An immutable snapshot. PioDebugger rebuilds it each time State is read.
        /// </summary>
        public PIOState(bool isCPURunning, uint stateMachineMask, bool stateMachinesHalted, bool pauseWithCPU, bool resumeWithCPU)
        {
            CPURunning = isCPURunning;
            StateMachineMask = stateMachineMask;
            StateMachinesHalted = stateMachinesHalted;
            PauseWithCPU = pauseWithCPU;
            ResumeWithCPU = resumeWithCPU;
        }

        /// <summary>
        /// True if the CPU is running.
        /// </summary>
        public bool CPURunning { get; }
        /// <summary>
        /// Indicates which state machines are enabled.
        /// </summary>
        public uint StateMachineMask { get; }
        /// <summary>
        /// If true, PIO state machines are not advancing.
        /// </summary>
        public bool StateMachinesHalted { get; }
        public bool PauseWithCPU { get; }
        public bool ResumeWithCPU { get; }

        /// <summary>
        /// True only when the CPU is halted, some machine is enabled, and the machines are not
        /// already tied to CPU halts.
        /// </summary>
        public bool CanHaltPIO => !CPURunning && StateMachineMask != 0 && !PauseWithCPU;
        /// <summary>
        /// True if the CPU is halted, state machines are halted, and at least one state machine is active.
        /// </summary>
        public bool CanStep => !CPURunning && StateMachinesHalted && StateMachineMask != 0;

        /// <summary>
        /// True if the CPU is halted and no state machines are active.
        /// </summary>
        public bool CanStartSMs => !CPURunning && StateMachineMask == 0;

        /// <summary>
        /// True if the overlay should be shown.
        /// </summary>
        public bool ShowOverlay => CPURunning || CanHaltPIO || CanStartSMs;

        /// <summary>
        /// Builds on StateMachineText, which already ends with the verb.
        /// </summary>
        public string PIOHaltLabel => StateMachineText + " running free. ";

        /// <summary>
        /// Ends with "is" or "are" so callers can append the rest of the sentence. For example,
        /// mask 0b0101 gives "State machines #0, #2 are".
        /// </summary>
        public string StateMachineText
        {
            get
            {
                var sms = PioDebugger.EnumerateSetBits(StateMachineMask).ToArray();
                if (sms.Length == 0)
                    return "No state machines are";
                if (sms.Length == 1)
                    return $"State machine #{sms[0]} is";
                return "State machines " + string.Join(", ", sms.Select(i => "#" + i)) + " are";
            }
        }
        /// <summary>
        /// Label1 ends with a space and Label2 starts with one, so the text joins around the icon.
        /// </summary>
        public PIOStatusLine StatusLine
        {
            get
            {
                if (CPURunning)
                {
                    // While the CPU runs, debugging counts as disabled unless the machines pause
                    // with the CPU and at least one is enabled.
                    if (!PauseWithCPU || StateMachineMask == 0)
                        return new PIOStatusLine("PIO debugging is ", PIOIcon.Cancel, " disabled.");
                    if (StateMachinesHalted)
                        return new PIOStatusLine(StateMachineText + " ", PIOIcon.Paused, " halted to avoid losing state.");
                    return new PIOStatusLine(StateMachineText + " ", PIOIcon.Running, " running free.");
                }
                else
                {
                    if (StateMachineMask == 0)
                        return new PIOStatusLine("All state machines are ", PIOIcon.Cancel, " inactive.");
                    if (!StateMachinesHalted)
                        return new PIOStatusLine(StateMachineText + " ", PIOIcon.Running, " running free.");
                    // Label3 is set only here, to say what ends the halt.
                    return new PIOStatusLine(StateMachineText + " ", PIOIcon.Paused, " halted ",
                        ResumeWithCPU ? "until CPU is resumed." : "until resumed explicitly.");
                }
            }
        }
    }

    /// <summary>
    /// A simple message that can be shown by a PIO-related view or overlay.
    /// </summary>
    public struct PIOMessage
    {
        public PIOMessage(string text, bool canPause)
        {
            Text = text;
            CanPause = canPause;
        }
        public string Text { get; set; }
        public bool CanPause { get; set; }
        public override string ToString() => Text;
    }

    public class PIOSignalOverrides
    {
        public EmbeddedDebugSubsystemPreferences.PIOSignalOverride[] Overrides;
    }

    public struct ComputedSignalOverride
    {
        public ComputedSignalOverride(string signal, string nextValuesString)
        {
            Signal = signal;
            NextValuesString = nextValuesString;
        }

        public string Signal { get; }
        public string NextValuesString { get; }
    }
}
