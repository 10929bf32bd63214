/*
 * Programs an embedded device without starting a debug session. Launch options are resolved, and
 * project settings are built from them. A custom-programming project may handle the work itself;
 * otherwise programming runs inside an itemized background action with a log parser and a debug
 * launch context. Success shows a confirmation. If the settings ask for it, a device terminal
 * opens afterwards. Configuration errors are shown as plain messages, and other failures are
 * logged and shown in a failure window.
 */
using System;
using ZalmeZa.Terminal.LowLevel;
using VisualGDB;
using VisualGDB.GUI.WPF;
using VisualTTY.DeviceTerminal;

partial class AddIn
{
    private class LaunchGDBProjectWithoutDebugging : CommandBase3
    {
        public LaunchGDBProjectWithoutDebugging(AddIn parent) :
             base(parent, CommandBase3.VisibilityRule.EmbeddedProject, false, CommandGroup.ProgramWithoutDebugging, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}")
        {
        }

        public override void Execute()
        {
            ExecuteForProject(Instance, null);
        }

        public static void ExecuteForProject(AddIn instance, EnvDTE.Project prj)
        {
            GDBSessionLaunchOptions options = null;
            try
            {
                // The project is passed by ref, so the resolver can assign the project it picks to
                // prj.
                options = LaunchOptionsResolver.ResolveLaunchOptions(instance, ref prj, null);
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportException(ex);
                return;
            }

            // The GDB object is kept outside the action so the failure window can still receive it
            // after the context is disposed.
            GdbLogSink mgr = null;
            DeviceTerminalSettings terminal = null;

            VisualGDBProjectSettings2 settings = null;
            try
            {
                settings = LaunchSettingsFactory.CreateProjectSettings(options);
                // When a custom project reports that it programmed the device, the method returns
                // with no confirmation and no terminal. A false result falls through to normal
                // programming.
                if ((prj?.Object as ProjectNode)?.BusinessObject is ICustomProgrammingProject customProject)
                    if (customProject.ProgramDevice())
                        return;

                if (settings.DeviceTerminalSettings?.ShowAfterProgramming == true)
                {
                    terminal = settings.DeviceTerminalSettings;
                    // The terminal settings are passed by ref and may be replaced with a copy
                    // carrying the serial port.
                    ArduinoProject.ApplySerialPort(ref terminal, settings, false);
                }

                AppHost.ActionRunner.RunItemized<int>(reporter =>
                {
                    reporter.ReportTaskProgress(-1, -1, null);
                    using (var updater = new BuildLogParser(new BuildLogSinks.ProgressBuildLogSink(reporter), BuildLogContext.Default, null, null))
                    using (var sharedContext = new DebugLaunchContext(settings, AppHost.ActionRunner.Connections, options, updater, LaunchMode.Default, PathSegments.ContextKind.Default))
                    {
                        var logger = new ProgrammingLogCollector();

                        sharedContext.GDB.OutputStreamListener = logger;
                        mgr = sharedContext.GDB;
                        // Aborting disposes the shared context. The check below covers an abort
                        // that happened before this handler was attached.
                        reporter.Aborted += () => ((ProjectContext4)sharedContext)?.Dispose();
                        if (reporter.IsAborted)
                            throw new OperationCanceledException();
                        sharedContext.ProgressReporter = reporter;
                        // Each command gets two log sinks: one feeds the progress reporter's log,
                        // and the other feeds the programming collector.
                        sharedContext.CommandEvents.Subscribe(command =>
                        {
                            command.AddLogSink((source, data, type, line, tag, timestamp) => reporter.AppendLogLine(line));
                            command.AddLogSink(logger.OnLogLine);
                        });
                        sharedContext.ExecuteProgramming(logger);
                    }
                    // The value only satisfies the generic result type of RunItemized.
                    return 0;
                }, "Programming target memory", default(Dravidor.GUI.Portable.Legacy.ErrorHandler), new[] { "Programming memory" });
                ErrorReporter.ShowMessage("The device has been programmed successfully.", ref AppHost.ActionRunner.Settings.Embedded.Other.ConfirmMemoryProgramming);
            }
            catch (DebugSessionConfigException ex)
            {
                // After a configuration error the terminal reference is kept, so the terminal
                // still opens below.
                ErrorReporter.ShowError(ex.Message);
            }
            catch (Exception dbgEx)
            {
                Diagnostics2.Log.Error(dbgEx, "failed to program the device");
                // A cancellation is only logged and also leaves the terminal to be opened. Any
                // other failure clears it and shows the failure window with the captured GDB
                // object.
                if(!(dbgEx is OperationCanceledException))
                {
                    terminal = null;
                    AppHost.ShowDialog(new DebuggingFailedWindow(dbgEx, mgr));
                }
            }
            // Terminal errors are reported on their own, after the programming result has been
            // handled.
            if (terminal != null)
                try { AppHost.Instance.OpenDeviceTerminal(terminal, settings, options?.ProjectInfo?.RawTerminalResetSequence, null); }
                catch (Exception e) { ErrorReporter.ReportException(e); }
        }
    }
}
