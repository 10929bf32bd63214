/*
 * Launches a GDB stub for a configured debug method and then drives the GDB session's startup.
 * StartGDBStub merges the host's system variables with the method's parameters, expands the
 * method's command line, and launches it locally or on a remote host. It wraps the tool and the
 * merged variables in a GdbStubInstance. ConnectGDBToStub then runs each startup command, either
 * as a plain GDB command or, when it names a built-in sequence, through RunCustomSequence, which
 * runs weighted, checked and retried steps. Auto-program overrides written into the shared
 * DebugMethod.Parameters during connection change how the later startup commands expand.
 */
using BSPEngine;
using MeldeTia.Tools;
using ZalmeZa;
using ZalmeZa.Commands;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

internal class GdbStubDebugMethodController : IDebugMethodController
{
    public readonly ConfiguredDebugMethod DebugMethod;
    public Dictionary<string, string> Parameters;
    public ICustomSettingsTypeProvider TypeProvider
    {
        get { return null; }
    }

    public bool SupportsConnectionTesting { get { return false; } }

    /// <summary>
    /// Stored parameters are loaded only when a configuration exists and has no xsi:type attribute,
    /// and a load failure is swallowed, leaving the method's Parameters as they were. In every
    /// other case, including a missing configuration, the method gets a fresh empty dictionary.
    /// </summary>
    public GdbStubDebugMethodController(ConfiguredDebugMethod m)
    {
        this.DebugMethod = m;
        if (m.Context.Configuration != null && string.IsNullOrEmpty(m.Context.Configuration.GetAttribute("type", "http://www.w3.org/2001/XMLSchema-instance")))
        {
            try
            {
                m.Parameters = (Dictionary<string, string>)m.LoadConfigurationObject(m.Context.Configuration);
            }
            catch
            {
            }
        }
        else
            m.Parameters = new Dictionary<string, string>();
    }

    public ICustomDebugMethodConfigurator CreateConfigurator(LoadedBSP.LoadedDebugMethod method, IBSPConfiguratorHost host)
    {
        throw new NotSupportedException();
    }

    public IGDBStubInstance StartGDBStub(IDebugStartService host, DebugStartContext context)
    {
        DebugMethod.Extension?.AdjustDebugMethod(host.MCU, context.Method);

        // Parameters are copied over the system variables, so on a duplicate key the method's own
        // value wins. This merged copy is also handed to the stub instance for expanding sequence
        // steps.
        var vars = new Dictionary<string, string>(host.SystemDictionary);
        foreach (var kv in DebugMethod.Parameters.EnsureNotNull())
            vars[kv.Key] = kv.Value;
        var rawCmd = DebugMethod.GetCommandLineForConfiguredMethod(vars);
        // An empty command means there is no stub to launch, and the caller gets null instead of
        // an instance.
        if (string.IsNullOrEmpty(rawCmd?.Command))
            return null;
        var cmd = RemoteDebugStartService.ToCommandLineToolInfo(rawCmd);
        // The converted command, arguments, working directory and environment are expanded here
        // with the method's parameters alone.
        if (DebugMethod.Parameters != null)
        {
            cmd.Command = VariableHelper.ExpandVariables(cmd.Command, DebugMethod.Parameters);
            cmd.Arguments = VariableHelper.ExpandVariables(cmd.Arguments, DebugMethod.Parameters);
            cmd.WorkingDirectory = VariableHelper.ExpandVariables(cmd.WorkingDirectory, DebugMethod.Parameters);
            cmd.Environment = VariableHelper.ExpandVariables(cmd.Environment, DebugMethod.Parameters);
        }
        IExternalToolInstance tool;
        // Console-output launch on a remote host is used only when the host is a
        // RemoteDebugStartService and the command's remote host settings are valid. Otherwise the
        // tool runs through the generic launcher.
        if (host is RemoteDebugStartService && RemoteHostSettings.IsValid(rawCmd.RemoteHost))
            tool = ((RemoteDebugStartService)host).LaunchCommandLineToolWithConsoleOutput(cmd, rawCmd.RemoteHost);
        else
            tool = host.LaunchCommandLineTool(cmd);
        return new GdbStubInstance(tool, DebugMethod, host, vars);
    }

    public object TryConvertLegacyConfiguration(IBSPConfiguratorHost host, string originalSerializedSettings, Dictionary<string, string> objectFromOldSerializer)
    {
        return objectFromOldSerializer;
    }

    /// <summary>
    /// Holds the launched tool and the merged launch variables. It has no local endpoint or output
    /// classifier, and its connection step is where the startup commands run.
    /// </summary>
    private class GdbStubInstance : IGDBStubInstance
    {
        private IExternalToolInstance m_Tool;

        public readonly ConfiguredDebugMethod DebugMethod;
        private readonly IDebugStartService m_Host;
        /// <summary>
        /// Snapshot of system variables plus parameters taken in StartGDBStub. Later writes to
        /// DebugMethod.Parameters do not appear in it.
        /// </summary>
        private readonly Dictionary<string, string> m_VarsWithOverrides;

        public GdbStubInstance(IExternalToolInstance tool, ConfiguredDebugMethod method, IDebugStartService host, Dictionary<string, string> varsWithOverrides)
        {
            Tool = tool;
            DebugMethod = method;
            m_Host = host;
            m_VarsWithOverrides = varsWithOverrides;
        }

        public IExternalToolInstance Tool { get => m_Tool; private set => m_Tool = value; }
        public object LocalGDBEndpoint { get { return null; } }
        public IConsoleOutputClassifier OutputClassifier { get { return null; } }

        public void ConnectGDBToStub(IDebugStartService host, ISimpleGDBSession session)
        {
            Regex doneCommand = null;
            // Auto-programming applies only when the profile's condition holds for the current
            // variables and a program-command pattern is given.
            if ((DebugMethod.Method?.AutoProgramProfile?.AutoProgramCondition?.IsTrue(host.SystemDictionary, DebugMethod.Parameters) ?? false) && DebugMethod.Method.AutoProgramProfile.ProgramCommandRegex != null)
            {
                bool program = !host.IsCurrentFirmwareAlreadyProgrammed();
                try
                {
                    // An invalid pattern is ignored and leaves doneCommand null, so no command
                    // will then report the firmware as programmed.
                    doneCommand = new Regex(DebugMethod.Method.AutoProgramProfile.ProgramCommandRegex);
                }
                catch
                {
                }
                // The chosen values are written into the shared Parameters before any startup
                // command is expanded, so the commands below expand with them.
                var varsToApply = program ? DebugMethod.Method.AutoProgramProfile.VarsToProgram : DebugMethod.Method.AutoProgramProfile.VarsToSkip;
                if (varsToApply != null)
                    foreach (var v in varsToApply)
                        DebugMethod.Parameters[v.Key] = v.Value;
            }

            var builtInSequences = new Dictionary<string, ICustomStartupSequenceBuilder>();
            if (DebugMethod.Extension is IDebugMethodExtension2 ext2)
            {
                var seqs = ext2.StartupSequences;
                if (seqs != null)
                    foreach (var s in seqs)
                        builtInSequences["$$" + s.ID + "$$"] = s;
            }
            foreach (var cmd in DebugMethod.Method.GDBStartupCommands.EnsureNotNull())
            {
                string expandedCommand = VariableHelper.ExpandVariables(cmd, host.SystemDictionary, DebugMethod.Parameters);
                ICustomStartupSequenceBuilder seq;
                if (builtInSequences.TryGetValue(expandedCommand, out seq))
                {
                    object sequenceResult = null;

                    using (var scope = session.CreateScopedProgressReporter(seq.Title, new[] { seq.FirstStepName, seq.SecondStepName }))
                    {
                        try
                        {
                            sequenceResult = RunCustomSequence(scope, seq, host, session);
                        }
                        catch (Exception ex)
                        {
                            // A failing sequence is reported and not rethrown, so the remaining
                            // startup commands still run. sequenceResult stays null and the
                            // firmware is not marked programmed.
                            scope.ReportException(ex);
                        }
                    }
                    // Success is reported only when this command matches the program pattern and
                    // the sequence returned true.
                    if (doneCommand != null && doneCommand.IsMatch(expandedCommand) && sequenceResult is bool && (bool)sequenceResult)
                        host.OnFirmwareProgrammedSuccessfully();
                }
                else
                {
                    var r = session.RunGDBCommand(expandedCommand, true);
                    if (doneCommand != null && doneCommand.IsMatch(expandedCommand))
                    {
                        // For plain GDB commands, a match counts as programmed only when the MI
                        // status is ^done.
                        if (r.MainStatus == "^done")
                            host.OnFirmwareProgrammedSuccessfully();
                    }
                }
            }
        }

        /// <summary>
        /// Signals a failed step whose definition allows retry. Any other exception ends the
        /// sequence at once.
        /// </summary>
        private class StartupStepException : Exception
        {
            public StartupStepException(string message) : base(message) { }
        }

        private object RunCustomSequence(ILoadProgressReporter loadReporter, ICustomStartupSequenceBuilder seq, IDebugStartService host, ISimpleGDBSession session)
        {
            // The sequence is built from the launch-time variables and the current Parameters.
            // Non-null output lines from the handler go to the progress log.
            var seqDef = seq.BuildSequence(host.TargetPath, m_VarsWithOverrides, DebugMethod.Parameters, new LiveMemoryLineHandler((line, part2) =>
            {
                if (line != null)
                    loadReporter.AppendLogLine(line);
            }));
            // Without a sequence definition the result is null, which ConnectGDBToStub does not
            // treat as success.
            if (seqDef == null)
                return null;
            // Marks the first of the reporter's two stages done. The second call after the steps
            // finishes the other.
            loadReporter.ReportTaskCompletion(true);

            var steps = seqDef.Steps;
            if (steps != null)
            {
                // Timing starts before the first attempt, so the reported load time includes any
                // retries.
                DateTime start = DateTime.Now;
                int totalProgress = 0;
                int currentProgress = 0;
                foreach (var s in steps)
                    totalProgress += s.ProgressWeight;

                // Attempts are counted from zero, and a retryable failure continues while
                // numRetries is below 2. A sequence therefore runs at most three times, each time
                // from its first step.
                for (int numRetries = 0; ; numRetries++)
                {
                    try
                    {
                        currentProgress = 0;
                        foreach (var step in steps)
                        {

                            // Only the last command's result is checked, and a step without
                            // commands keeps this default result.
                            SimpleGDBCommandResult result = new SimpleGDBCommandResult();
                            foreach (var cmd in step.Commands)
                            {
                                // Step commands expand with the launch-time variables only, not
                                // with Parameters changed during connection.
                                string expanded = VariableHelper.ExpandVariables(cmd, m_VarsWithOverrides);
                                result = session.RunGDBCommand(expanded, true);
                            }
                            bool failed = false;
                            if (step.ResultCheckExpression != null)
                            {
                                // An @ prefix means the rest is a pattern matched against the last
                                // command's stub output, with group 1 becoming RESULT. If no line
                                // matches, the step fails.
                                if (step.ResultCheckExpression.StartsWith("@"))
                                {
                                    Regex re = new Regex(step.ResultCheckExpression.Substring(1));
                                    failed = true;
                                    foreach (var line in result.StubOutput)
                                    {
                                        var m = re.Match(line);
                                        if (m.Success)
                                        {
                                            Dictionary<string, string> vars = new Dictionary<string, string>();
                                            vars["RESULT"] = m.Groups[1].Value;
                                            // Only the first matching output line is checked.
                                            // Without a ResultCheckCondition a match counts as
                                            // success.
                                            failed = step.ResultCheckCondition != null && !step.ResultCheckCondition.IsTrue(vars);
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    // Otherwise the text is evaluated as a GDB expression, and
                                    // with no condition the step cannot fail here.
                                    string status = session.EvaluateExpression(step.ResultCheckExpression);
                                    if (step.ResultCheckCondition != null)
                                    {
                                        Dictionary<string, string> vars = new Dictionary<string, string>();
                                        vars["RESULT"] = status;
                                        failed = !step.ResultCheckCondition.IsTrue(vars);
                                    }
                                }
                            }
                            // CheckResult adds the ^done requirement on top of a passed check.
                            if (step.CheckResult && !failed)
                                failed = result.MainStatus != "^done";
                            if (failed)
                            {
                                string msg = step.ErrorMessage ?? "Custom FLASH programming step failed";
                                if (step.CanRetry)
                                    throw new StartupStepException(msg);
                                else
                                    throw new Exception(msg);
                            }
                            // Progress grows by each step's weight against the sum of all weights.
                            // With weights 1, 3 and 1 it reports 1/5, 4/5, 5/5. On a retry
                            // currentProgress starts again from zero.
                            currentProgress += step.ProgressWeight;
                            loadReporter.ReportTaskProgress(currentProgress, totalProgress);
                        }
                        // Reached only after every step passes, ending the retry loop.
                        break;
                    }
                    catch (StartupStepException)
                    {
                        if (numRetries < 2)
                            continue;
                        throw;
                    }
                }
                loadReporter.ReportTaskCompletion(true);
                session.SendInformationalOutput("Loaded image in " + (int)((DateTime.Now - start).TotalMilliseconds) + " ms");
            }
            // The initial hard breakpoint is requested even when the definition has no steps.
            if (!string.IsNullOrEmpty(seqDef.InitialHardBreakpointExpression))
                session.RequestInitialBreakpoint(VariableHelper.ExpandVariables(seqDef.InitialHardBreakpointExpression, m_VarsWithOverrides));
            return true;
        }

        public ILiveMemoryEvaluator CreateLiveMemoryEvaluator(IDebugStartService host)
        {
            var eng = DebugMethod.LiveMemoryEngine;
            // Uses the MCU of the host given at construction, not the host passed in. With no live
            // memory engine the result is null.
            return eng?.CreateLiveMemoryEvaluator(m_Host.MCU, DebugMethod);
        }

        public bool WaitForToolToStart(System.Threading.ManualResetEvent abortFlag)
        {
            return false;
        }

        public string TryGetMeaningfulErrorMessageFromStubOutput()
        {
            return null;
        }

        public void Dispose()
        {
        }
    }
}
