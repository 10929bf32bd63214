/*
 * GDBFeatures turns a debugger version string into flags for the debugger features the session can
 * rely on. GDBSettings holds the options for one debugging session and carries a GDBFeatures
 * value. Clone copies the settings field by field. Because GDBFeatures is a struct, each copy gets
 * its own Features value.
 */
using System;
using System.Linq;

namespace GDBController
{
    public struct GDBFeatures
    {
        public bool DisableAutoDetection;
        public bool UseFrameParameter;
        public bool SimpleValuesFlagSupported;
        public bool ListLocalsSupported;
        public bool ByteLevelMemoryCommandsAvailable;
        public bool ThreadInfoSupported;
        public bool PendingBreakpointsSupported;
        public bool SupportTargetCommand;
        public bool ReliableBreakpointNotifications;

        /// <summary>
        /// The version becomes major*100+minor. For example, "7.5" gives 705, which passes every
        /// threshold below, while "6.8" gives 608, which enables only SimpleValuesFlagSupported and
        /// PendingBreakpointsSupported. A string with fewer than two dot-separated parts keeps the
        /// defaults set before the try block. So does a non-numeric part such as "5-x" or a null
        /// version, because the exception is swallowed.
        /// </summary>
        public GDBFeatures(string version, bool isLLDB)
        {
            DisableAutoDetection = SupportTargetCommand = ThreadInfoSupported = ByteLevelMemoryCommandsAvailable = ListLocalsSupported = SimpleValuesFlagSupported = UseFrameParameter = false;
            PendingBreakpointsSupported = true;      //Was introduced in GDB 6.8, but releases earlier than that do not have -gdb-version command, so we'll never read false from this parameter
            ReliableBreakpointNotifications = false;

            try
            {
                string[] components = version.Split('.');

                if (components.Length < 2)
                    return;

                // Parsing happens before any flag is changed, so a parse failure leaves every flag
                // at its default.
                int minorVersion = Int32.Parse(components[0]) * 100 + Int32.Parse(components[1]);

                if(isLLDB)
                {
                    // For LLDB, 10000 clears every threshold, but the version string still has to
                    // parse first.
                    minorVersion = 10000;
                    ReliableBreakpointNotifications = true;
                }
                else
                    ReliableBreakpointNotifications = minorVersion >= 705;

                UseFrameParameter = minorVersion >= 700;
                SimpleValuesFlagSupported = minorVersion >= 604;
                ListLocalsSupported = minorVersion >= 701;
                ByteLevelMemoryCommandsAvailable = minorVersion >= 700;
                ThreadInfoSupported = minorVersion >= 700;
                PendingBreakpointsSupported = minorVersion >= 608;
                SupportTargetCommand = minorVersion >= 702;
            }
            catch (Exception)
            {

            }
        }
    }

    public class GDBSettings
    {
        public bool IgnoreModuleEventsWhileStepping = true;
        public bool FilterSpuriousStoppedNotifications;
        public bool ForceSingleThreadedMode = false;
        public bool UseAppleExtensions = false;
        public bool CanAcceptCommandsWhileRunning;
        public bool MakeLogFile = false;
        public bool UseRelativePathsOnly;
        public bool ExamineRegistersInRawFormat = true;
        public ExitAction ExitAction;
        public string StepIntoNewInstanceEntry = "main";
        public GDBFeatures Features;
        public bool DisableDisassembly;
        public bool AsyncModeSupportsBreakpoints = true;
        public bool ExamineMemoryWithXCommand;
        public bool EnableSmartStepping;
        public bool EnableVerboseMode = true;
        public bool EnableAbsolutePathReporting = true;
        public bool DisableSignals;
        public bool EnableAsyncExecutionMode;
        public int TemporaryBreakConsolidationTimeout;
        public int BacktraceFrameLimit;
        public bool EnableNonStopMode;
        public int MaxBreakpointLimit;
        public bool EnablePrettyPrinters;

        /// <summary>
        /// MemberwiseClone makes a shallow copy, so reference-type fields are shared between the
        /// original and the copy.
        /// </summary>
        public GDBSettings Clone()
        {
            return (GDBSettings)this.MemberwiseClone();
        }
    }
}
