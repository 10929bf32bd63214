/*
 * Collects the output of one mbed-cli run for a library and handles its end on the main thread.
 */
using System;
using System.Collections.Generic;

internal partial class MbedLibraries
{
    private partial class MbedCommandSession : IOutputSink
    {
        public MbedCommandSession(MbedLibraries owner, string library, Action onSuccess)
        {
            m_Output = new List<string>();
            m_Owner = owner;
            m_Library = library;
            m_OnSuccess = onSuccess;
            m_Pane = ToolchainRegistry.Instance.Ide?.GetOutputPane(OutputPaneKind.Build, true);
        }

        public void LineReceived(ProcessHandle process, OutputSource source, string line)
        {
            // Each line goes to the build pane when an IDE is present, to the log, and to a buffer
            // that is shown if the command fails.
            m_Pane?.WriteLine(line);
            AppLogging.Instance.WriteLine(line);
            m_Output.Add(line);
        }

        public void SessionTerminated(ProcessHandle process, int? exitCode)
        {
            if (exitCode == 0)
            {
                // On success the callback runs first, so files it writes exist before the rules
                // are recalculated.
                ToolchainRegistry.InvokeOnMainThread(() =>
                {
                    m_OnSuccess?.Invoke();
                    m_Owner.Project.RecalculateRegisteredTargetRules(false, null);
                });
                return;
            }

            // Any non-zero or missing exit code removes the library name that AddLocalLibrary
            // recorded before the command ran, and the captured output is shown.
            ToolchainRegistry.InvokeOnMainThread(() =>
            {
                m_Owner.LocalLibraries.Remove(m_Library);
                m_Owner.Project.RefreshTree();
                DebugNotice.ShowErrorWithOutput("Mbed-cli exited with code " + exitCode, m_Output);
            });
        }
    }

    public partial class MbedTestGroup : LibraryGraph.MetadataBase
    {
        public MbedTestGroup()
        {
            DesiredTests = new HashSet<string>();
        }
    }
}
