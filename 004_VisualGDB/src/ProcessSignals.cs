/*
 * Runs lists of custom actions (command lines, scripts, file and directory transfers, variable
 * assignments, delays, nested action-list files and Android device operations) against a project
 * context. Each action has the build variables in it expanded and is then dispatched to a handler
 * by its type. AppendLogLine sends every message to the project output, an optional progress
 * reporter and an optional output sink. Cancellation goes through one wait handle, either a
 * private event set when the progress reporter aborts or the context's stop event, and both
 * command waits and delays watch it. ActionPathContext makes nested list references resolve
 * relative to the referencing file and refuses to re-enter a list that is already running.
 * CustomActionListRunner runs a named list, creating a ProcessSignals for each run either on a
 * background thread or under an itemized progress UI, and counts the failures.
 */
using BSPEngine;
using ManagedLibSSH2.QuickSync;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Legacy;
using ZalmeZa.Building;
using ZalmeZa.Commands;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using VisualGDB.Common_GUI;
using VisualGDBExtensibility;
using VisualGDBProjectHelpers;

/// <summary>
/// Disposable because it may own an output sink that must be told when the run ends. Wrap instances
/// in using so that Dispose reaches OnFinished.
/// </summary>
internal class ProcessSignals : ActionRunnerBase, IDisposable
{
  /// <summary>
  /// ctx must be non-null and not disposed, or the constructor throws. A non-null expansionMode
  /// creates an output sink through AppHost.Invoke. When there is no active session, the
  /// null-conditional leaves _lineSink null, and messages then go only to the other destinations.
  /// </summary>
  public ProcessSignals(PathSegments ctx, NodeExpansionMode? expansionMode = null, bool allowDisabledActionLists = false, bool allowBackgroundCommands = false, bool logToProject = false, IItemizedProgressReporter progress = null)
  {
    if(ctx == null)
      throw new ArgumentNullException(nameof(ctx));

    if(ctx.IsDisposed)
      throw new InvalidOperationException("Cannot run custom action list on a disposed project context");

    // At the top level, relative references to external action lists resolve against the project
    // directory.
    this.mFilePathResolver = new ActionPathContext(ctx.ProjectDirectory);
    _ctx = ctx;
    _allowDisabledActionLists = allowDisabledActionLists;

    if(expansionMode.HasValue)
      _lineSink = AppHost.Invoke<ILineSink>(() => AppHost.ActionRunner.ActiveSession?.CreateOutputSink(expansionMode.Value, true));

    // With a progress reporter, a fresh manual-reset event is created and set on Aborted. An abort
    // from the progress UI then stops this runner's waits without setting the project-wide stop
    // event. Without a reporter, the context's StopEvent is shared, so stopping the project
    // interrupts these commands too.
    if(progress != null)
    {
      _operationAbortedEvent = new ManualResetEvent(false);
      progress.ThrowIfCanceled = true;
      progress.Aborted += () => _operationAbortedEvent.Set();
      _progress = progress;
    }
    else
      _operationAbortedEvent = ctx.StopEvent;

    _allowBackgroundCommands = allowBackgroundCommands;
    _logToProject = logToProject;
  }

  public void Dispose()
  {
    _lineSink?.OnFinished();
  }

  BuildEnvironment CurrentEnvironment => _ctx.BuildEnv;

  /// <summary>
  /// Expands the expression and compares it with the literal Value using case-sensitive string
  /// equality. A null expansion result or a null Value counts as "". Example: Expression
  /// "$(Config)" expanding to "Debug" matches Value "Debug" but not "debug".
  /// </summary>
  public bool EvaluateCondition(CustomActionCondition condition)
  {
    string v1 = CurrentEnvironment.ExpandVariables(condition?.Expression) ?? "";
    string v2 = condition?.Value ?? "";

    return v1 == v2;
  }

  void AppendLogLine(string str, OutputLineType lineType = OutputLineType.Raw)
  {
    AppendLogLine(str, lineType, null);
  }

  /// <summary>
  /// Writes to up to three destinations. The project output gets the text only when logging to the
  /// project was requested; the progress reporter and the line sink get it when present. With an
  /// action, the project output receives the text as a command line tied to that action; otherwise
  /// it receives a line of lineType. lineType affects only the project output.
  /// </summary>
  void AppendLogLine(string str, OutputLineType lineType, CommandLineAction action)
  {
    if(_logToProject && _ctx != null)
    {
      if(action != null)
        _ctx.Output?.LogCommand(str, action);
      else
        _ctx.ReportLine(str, lineType);
    }

    _progress?.AppendLogLine(str);
    _lineSink?.WriteMessage(str);
  }

  /// <summary>
  /// Runs the actions in order and stops at the first exception, logging its message as an error
  /// and returning false. Skipped actions are only logged. A null or empty list returns true.
  /// Nested action-list files run through here, so one failure ends the rest of that nested list.
  /// </summary>
  public bool RunActions(List<CustomActionBase> lst)
  {
    if(lst == null || lst.Count == 0)
      return true;

    try
    {
      foreach(var action in lst)
      {
        if(action.SkipWhenRunningCommandList)
          AppendLogLine("Skipping disabled action: " + action.ToString(), OutputLineType.Info);
        else
          RunAction(action);
      }
    }
    catch(Exception ex)
    {
      AppendLogLine(ex.Message, OutputLineType.Error);
      return false;
    }

    return true;
  }

  /// <summary>
  /// Dispatches on the concrete action type. Each action is first passed through ExpandVariables
  /// against the current build environment, so the handlers receive resolved commands and paths. An
  /// action matching none of the branches does nothing.
  /// </summary>
  public void RunAction(CustomActionBase action)
  {
    if(action is SetVariableFromCommandAction sv1)
      RunSetVariableFromCommandAction((SetVariableFromCommandAction)sv1.ExpandVariables(CurrentEnvironment, true));
    else if(action is SetVariableFromExpression sv2)
      RunSetVariableFromExpressionAction(sv2.ExpandVariables(CurrentEnvironment));
    else if(action is CommandLineAction ac1)
      RunCommandLine(ac1.ExpandVariables(CurrentEnvironment, true), 0);
    else if(action is SourceTransferAction st)
      RunSourceTransferAction(st.ExpandVariables(CurrentEnvironment));
    else if(action is CreateTarballAction ta)
      RunCreateTarballAction(ta.ExpandVariables(CurrentEnvironment));
    else if(action is FileTransferAction fa)
      RunFileTransferAction(fa.ExpandVariables(CurrentEnvironment));
    else if(action is DirectoryTransferAction da)
      RunDirectoryTransferAction(da.ExpandVariables(CurrentEnvironment));
    else if(action is SetVariableFromFileAction rv)
      RunSetVariableFromFileAction(rv.ExpandVariables(CurrentEnvironment));
    else if(action is DelayAction ds)
      RunDelayAction(ds.ExpandVariables(CurrentEnvironment));
    else if(action is ScriptAction sa)
      RunScriptAction(sa.ExpandVariables(CurrentEnvironment));
    else if(action is ExternalActionListReference lr)
    {
      // Problems with a nested list reference are downgraded to a warning so the outer list goes
      // on. These include a missing file, a load failure, or re-entering a list that is already
      // running. If an action inside the nested list fails, RunActions logs it and returns false,
      // and that result is not checked here.
      try
      {
        // A condition that evaluates false skips the whole referenced list.
        if(lr.Condition != null && !EvaluateCondition(lr.Condition))
          return;

        var actualPath = CurrentEnvironment.ExpandVariables(lr.RelativePath);

        if(actualPath != null)
        {
          // A relative path is combined with the directory of the list now running, which is the
          // project directory at the top level.
          if(!NativePath.IsPathRootedOrThrow(actualPath))
            actualPath = mFilePathResolver.ResolvePath(actualPath) ?? actualPath;

          var l = BSPEngine.XmlTools.LoadObject<ReusableCustomActionList>(actualPath);
          // The scope makes the loaded file's directory the base for references inside it and
          // marks the file active until disposal. A list that references itself, directly or
          // through other lists, therefore throws instead of looping.
          using(mFilePathResolver.EnterScope(actualPath))
            RunActions(l.Actions);
        }
      }
      catch(Exception ex)
      {
        AppendLogLine("Failed to run actions from " + lr.RelativePath + ": " + ex.Message, OutputLineType.Warning);
      }
    }
    else if(action is AndroidCustomAction)
    {
      // The edition check runs before any Android branch, so an unsupported edition makes the
      // action throw. An Android action of a subtype not listed below passes the check and does
      // nothing.
      if(!EditionChecker.IsAvailable(EditionChecker.Edition.Android, false))
        throw new Exception("Your edition of VisualGDB does not support Android actions.");

      if(action is AndroidCommandLineAction cma)
        RunAndroidCommandLineAction(cma.ExpandVariables(CurrentEnvironment, true));
      else if(action is AndroidSourceTransferAction sta)
        RunAndroidSourceTransferAction(sta.ExpandVariables(CurrentEnvironment));
      else if(action is AndroidFileTransferAction fta)
        RunAndroidFileTransferAction(fta.ExpandVariables(CurrentEnvironment));
      else if(action is AndroidDirectoryTransferAction dir)
        RunAndroidDirectoryTransferAction(dir.ExpandVariables(CurrentEnvironment));
    }
  }

  /// <summary>
  /// Runs the command on the resolved host and extracts the value from the output lines with the
  /// action's regular expression. A null output or a failed parse logs an error without throwing,
  /// so the variable keeps its previous value and the list continues.
  /// </summary>
  private void RunSetVariableFromCommandAction(SetVariableFromCommandAction action)
  {
    AppendLogLine(action.ToString(), OutputLineType.Info);
    var host = _ctx.GetCommandRunner(action.RemoteHost, true);

    if(host == null)
      throw new Exception($"Error: no host specified for the following action: {action}");

    var output = host.RunCommand(action.Command, action.Arguments, action.WorkingDirectory, action.Environment, 60000, 0, null).OutputLines;
    var v = output == null ? null : VisualGDBProjectHelpers.SetVariableFromCommandAction.ParseOutput(action.RegularExpression, output.ToArray());

    if(v != null)
    {
      CurrentEnvironment.SetVariableValue(action.VariableName, v);
      if(Diagnostics4.VerboseLogging)
        AppendLogLine("$(" + action.VariableName + ") set to " + v, OutputLineType.Info);
    }
    else
      AppendLogLine("Cannot set the value of " + action.VariableName + ". Cannot parse command output.", OutputLineType.Error);
  }

  /// <summary>
  /// Stores the expression text as is. RunAction has already expanded the variables inside it, so
  /// later reads see the expanded text.
  /// </summary>
  private void RunSetVariableFromExpressionAction(SetVariableFromExpression action)
  {
    AppendLogLine(action.ToString(), OutputLineType.Info);
    CurrentEnvironment.SetVariableValue(action.VariableName, action.Expression);
  }

  /// <summary>
  /// Still executed, but a deprecation warning is logged first. A false result from TryRunScript
  /// becomes an exception carrying the host's error text when one is given.
  /// </summary>
  void RunCreateTarballAction(VisualGDBProjectHelpers.CreateTarballAction action)
  {
    AppendLogLine(action.ToString(), OutputLineType.Info);
    AppendLogLine("'Create tarball' custom action is deprecated. Please use the advanced folder synchronization action.", OutputLineType.Warning);
    var host = _ctx.GetCommandRunner(action.RemoteHost, false);

    if(host == null)
      throw new Exception($"Error: no host specified for the following action: {action}");

    if(!host.TryRunScript(action.RemoteDirectory, action.LocalFile, "cjhf", out var error, new OutputLineHandler(_ctx.ReportLine)))
    {
      if(error != null)
        throw new Exception($"Error: {error}");
      else
        throw new Exception("Failed to retrieve a tarball: unknown error");
    }
  }

  void RunDelayAction(VisualGDBProjectHelpers.DelayAction action)
  {
    AppendLogLine(action.ToString(), OutputLineType.Info);

    // With a label, the delay is a wait that ends after the delay or on abort, and the sleep below
    // is skipped.
    if(!string.IsNullOrEmpty(action.Label))
    {
      using(var ctx = new VisualGDB.Common_GUI.WPF.ConditionWaitContext
      {
        Text = action.Label,
        TimeLimit = action.DelayTimeInMilliseconds,
        IsCompleted = IsProgressStop,
      })
      {
        AppHost.WaitFor(ctx);
        return;
      }
    }

    // Without a label, the wait ends early only if a stop event exists. WaitOne returns as soon as
    // the event is set; otherwise the thread sleeps for the full delay.
    if(_operationAbortedEvent == null)
      Thread.Sleep(action.DelayTimeInMilliseconds);
    else
      _operationAbortedEvent.WaitOne(action.DelayTimeInMilliseconds);
  }

  /// <summary>
  /// Writes the script to a temporary file on the target and runs it through RunCommandLine as a
  /// plain command. The file is deleted in finally, even when the command fails or throws.
  /// </summary>
  void RunScriptAction(VisualGDBProjectHelpers.ScriptAction action)
  {
    AppendLogLine(action.ToString(), OutputLineType.Info);

    var host = _ctx.GetCommandRunner(action.RemoteHost, true);
    if(host == null)
      throw new Exception(string.Format("Error: could not create a target for the following action: {0}", action));

    string tmpFile;
    if(host.IsLocal)
    {
      // Locally, a temporary name is reserved and given a .bat extension so the script runs as a
      // batch file. The reserved file without that extension is then removed.
      var scriptBasePath = AppHost.GetTempFileName();
      tmpFile = Path.ChangeExtension(scriptBasePath, ".bat");
      File.WriteAllText(tmpFile, action.ScriptFileContents);
      Cleaner.DeleteFileIfExists(scriptBasePath);
    }
    else
    {
      // Remote scripts get LF line endings, because CRLF would leave a carriage return at the end
      // of every shell line. A null script becomes an empty file.
      string scriptContents = action.ScriptFileContents?.Replace("\r\n", "\n") ?? "";

      // Without an explicit path, the script is uploaded under a name made from a new GUID. With
      // one, it is written exactly at that path.
      if(action.ExplicitPath == null)
        tmpFile = host.UploadTextFile($"{Guid.NewGuid()}", scriptContents, false);
      else
      {
        host.WriteAsciiFile(tmpFile = action.ExplicitPath, scriptContents);
      }
      // The execute bit is needed because the file itself is used as the command.
      if(!host.IsLocal)
        host.RunCommand("chmod", $"+x \"{tmpFile}\"", null, null, -1, 0, null);
    }

    try
    {
      RunCommandLine(new CommandLineAction()
      {
        Command = tmpFile,
        RemoteHost = action.RemoteHost,
      }, 0);
    }
    finally
    {
      host.controller.DeleteFile(tmpFile);
    }
  }

  /// <summary>
  /// Turns the action into a single quick-sync request and passes this runner along to the sync.
  /// The report is logged whether or not anything changed.
  /// </summary>
  void RunSourceTransferAction(VisualGDBProjectHelpers.SourceTransferAction action)
  {
    AppendLogLine(action.ToString(), OutputLineType.Info);

    var host = _ctx.GetCommandRunner(action.RemoteHost, false);

    if(host == null)
      throw new Exception($"Error: no host specified for the following action: {action}");

    var req = action.ToQuickSyncRequest(null);
    var report = host.SyncDirectoriesReported(new QuickSyncRequest[] { req }, this, _ctx.VolatileCache, DownloadOptions.g.c, null);
    AppendLogLine(report.ToString(), OutputLineType.Info);
  }

  void RunDirectoryTransferAction(VisualGDBProjectHelpers.DirectoryTransferAction action)
  {
    AppendLogLine(action.ToString(), OutputLineType.Info);

    var host = _ctx.GetCommandRunner(action.SourceHost, false);

    if(host == null)
      throw new Exception($"Error: no host specified for the following action: {action}");

    // The request is built here with Trigger Always, so every file is overwritten regardless of
    // stamps. The destination path goes in Name and the source path in Path.
    var req = new QuickSyncRequest()
    {
      Source = ProfileSource.a,
      Name = action.DestinationDirectoryPath,
      Path = action.SourceDirectoryPath,
      Trigger = ManagedLibSSH2.QuickSync.QuickSyncOverwriteTrigger.Always
    };

    var report = host.SyncDirectoriesReported(new QuickSyncRequest[] { req }, this, _ctx.VolatileCache, DownloadOptions.g.c, ReportSyncProgress);
    AppendLogLine(report.ToString(), OutputLineType.Info);
  }

  /// <summary>
  /// Reads the file directly when no host or a local host is resolved; otherwise it downloads the
  /// file's text. The value is trimmed, so a trailing newline in the file is dropped. A null
  /// download leaves the variable unchanged, and verbose logging then reports an empty value.
  /// </summary>
  void RunSetVariableFromFileAction(VisualGDBProjectHelpers.SetVariableFromFileAction action)
  {
    AppendLogLine(action.ToString(), OutputLineType.Info);

    var host = _ctx.GetCommandRunner(action.RemoteHost, false);
    string v;
    if(host == null || host.IsLocal)
      v = File.ReadAllText(action.FilePath);
    else
      v = host.DownloadText(action.FilePath);

    if(v != null)
    {
      v = v.Trim();
      CurrentEnvironment.SetVariableValue(action.VariableName, v);
    }

    if(Diagnostics4.VerboseLogging)
      AppendLogLine("$(" + action.VariableName + ") set to " + v, OutputLineType.Info);
  }

  /// <summary>
  /// Starts the command either locally through RunOptions or remotely through the host's command
  /// runner. Unless the command runs in the background, the method then blocks until it finishes or
  /// the stop event fires. A nonzero exit code dumps the command details and throws
  /// OperationCancelledMarker.
  /// </summary>
  public void RunCommandLine(CommandLineAction action, CommandFlags flags = 0)
  {
    CommandChannel session;
    AppendLogLine(action.ToString(), OutputLineType.Info);
    LogCommand("", action);

    // Background mode needs both the runner's permission and the action's own flag; an unset flag
    // counts as false.
    bool runInBackground = _allowBackgroundCommands && action.BackgroundMode.GetValueOrDefault();
    var receiver = new ProcessSignal(new OutputLineHandler(AppendLogLine), runInBackground);

    if(!action.IsRemote)
    {
      // Local processes run inside a job object and without a console window.
      RunOptions.Flags psf = RunOptions.Flags.UseJobObject | RunOptions.Flags.NoWindow;

      // A session log path is created only when a stop event exists.
      var psr = new RunOptions(action, receiver, _operationAbortedEvent == null ? null : ProjectContext4.CreateSessionLogPath(true), psf, null);

      if((flags & CommandFlags.ElevateOnlyIfNeeded) == CommandFlags.ElevateOnlyIfNeeded)
        psr.ElevateIfNeeded();

      psr.Start();
      session = psr;
    }
    else
    {
      // TrapCtrlC is added only for remote foreground commands that can actually be aborted.
      if(_operationAbortedEvent != null && !runInBackground)
        flags |= CommandFlags.TrapCtrlC;

      session = _ctx.GetCommandRunner(action.RemoteHost, false).StartProcessFromAction(receiver, action, flags);
    }

    // Background commands return at once. Their session is neither disposed nor awaited, and their
    // exit code is never checked.
    if(runInBackground)
      return;

    using(session)
    {
      bool ctrlCSent = false;

      // WhereNotNull drops the stop event when there is none, so index 1 can only mean the stop
      // event fired and index 0 means the command finished. If both are set, WaitAny reports the
      // lower index, so completion wins.
      int n = WaitHandle.WaitAny(new WaitHandle[] { receiver.finishedEvent, _operationAbortedEvent }.WhereNotNull().ToArray());
      if(n == 1)
      {
        AppendLogLine("Sending Ctrl-C...\n", OutputLineType.Info);
        session.Interrupt();
        ctrlCSent = true;
        // After the first Ctrl-C, the loop waits in 3-second slices and resends Ctrl-C until
        // finishedEvent is set. It logs whether each resend succeeded.
        while(!receiver.finishedEvent.WaitOne(3 * 1000))
        {
          if(session.Interrupt())
            AppendLogLine("Build is still running. Retrying Ctrl-C...\n", OutputLineType.Warning);
          else
            AppendLogLine("Failed to send Ctrl-C to the target\n", OutputLineType.Warning);
        }
      }

      if(ctrlCSent)
      {
        // After an interrupt, OnCommandFinished runs on a separate thread and gets one second. If
        // it hangs, this method moves on, and any exception it throws is discarded.
        var interrupter = new Thread(() =>
        {
          try { session.OnCommandFinished(); } catch { }
        });
        interrupter.Start();
        interrupter.Join(1000);
      }
      else
        session.OnCommandFinished();

      // The exit code is checked after an interrupt as well, so an interrupted command that exits
      // with a nonzero code also throws.
      if(receiver.exitCode != 0)
      {
        DumpFailedCommandInfo(action, receiver.exitCode, true);
        throw new OperationCancelledMarker(action, action.RemoteHost, "Command-line action failed", new string[0], receiver.exitCode);
      }
    }
  }

  /// <summary>
  /// Prints a separator, then either the exit code or a generic message depending on revealStatus,
  /// then the command, arguments and directory. The environment is added only under verbose
  /// logging.
  /// </summary>
  private void DumpFailedCommandInfo(CommandLineAction action, int exitCode, bool revealStatus)
  {
    AppendLogLine("-------------------------------------------------------------", OutputLineType.Raw);
    if(revealStatus)
      AppendLogLine("Command exited with code " + exitCode, OutputLineType.Raw);
    else
      AppendLogLine("Cannot execute command", OutputLineType.Raw);
    AppendLogLine("Executable: " + action.Command, OutputLineType.Raw);
    AppendLogLine("Arguments: " + action.Arguments, OutputLineType.Raw);
    AppendLogLine("Directory: " + action.WorkingDirectory, OutputLineType.Raw);
    if(Diagnostics4.VerboseLogging)
      AppendLogLine("Environment: " + (action.Environment == null ? "(empty)" : action.Environment.ToString()), OutputLineType.Raw);
  }

  /// <summary>
  /// Reads the file's stamp through the remote host's controller, or through the local host when
  /// src is null. FileTransferAction treats a non-null destination stamp as meaning the destination
  /// exists.
  /// </summary>
  private static FileStamp GetDiff(CommandRunner2 src, string srcPath)
  {
    if(src != null)
      return FileStamp.Read(src.controller, srcPath);
    else
      return FileStamp.Read(LocalHost.Instance, srcPath);
  }

  /// <summary>
  /// Normalizes both hosts so that null means local and creates the destination's parent directory.
  /// It may skip the copy depending on OverwriteTrigger, copies by one of four routes chosen by
  /// which ends are remote, and finally gives the destination the source's modification time.
  /// </summary>
  void RunFileTransferAction(VisualGDBProjectHelpers.FileTransferAction action)
  {
    AppendLogLine(action.ToString(), OutputLineType.Verbose);

    var srcHost = _ctx.GetCommandRunner(action.SourceHost, false);
    var dstHost = _ctx.GetCommandRunner(action.DestinationHost, false);

    // Local hosts become null so the routing below only has to test for null.
    if(srcHost != null && srcHost.IsLocal)
      srcHost = null;

    if(dstHost != null && dstHost.IsLocal)
      dstHost = null;

    if(dstHost == null)
      Directory.CreateDirectory(Path.GetDirectoryName(action.DestinationFilePath));
    else
      dstHost.TryRunScriptFile(PathUtil2.ParentDirectory(action.DestinationFilePath), new OutputLineHandler(AppendLogLine));

    var srcDiff = GetDiff(srcHost, action.SourceFilePath);

    // A trigger of 0 or an unreadable source stamp skips both checks and goes straight to the
    // copy. With OnlyIfMissing, any existing destination is kept. With Stat, a destination whose
    // stamp matches the source is kept.
    if(action.OverwriteTrigger != 0 && srcDiff != null)
    {
      var dstDiff = GetDiff(dstHost, action.DestinationFilePath);

      if(action.OverwriteTrigger == QuickSyncOverwriteTrigger.OnlyIfMissing && dstDiff != null)
      {
        AppendLogLine($"{action.DestinationFilePath} already exists. Skipping...", OutputLineType.Info);
        return;
      }
      else if(action.OverwriteTrigger == QuickSyncOverwriteTrigger.Stat && srcDiff.Matches(dstDiff))
      {
        AppendLogLine($"{action.DestinationFilePath} matches {action.SourceFilePath}. Skipping...", OutputLineType.Info);
        return;
      }
    }

    // Local to local uses File.Copy with overwrite enabled.
    if(srcHost == null && dstHost == null)
      File.Copy(action.SourceFilePath, action.DestinationFilePath, true);
    else if(srcHost != null && dstHost != null)
    {
      SshConnectionInfo srcCtx = (srcHost.target as FileSystemHost)?.Connection;
      SshConnectionInfo dstCtx = (dstHost.target as FileSystemHost)?.Connection;

      // When both ends expose SSH connections, the file streams from one SFTP connection straight
      // into the other without touching the local disk.
      if(srcCtx != null && dstCtx != null)
      {
        using(SourceStream src = srcCtx.OpenSFTPStream(action.SourceFilePath))
        using(DestinationStream dst = dstCtx.CreateFileTransferStream(action.DestinationFilePath, src.Length, default(DateTime), default(int?)))
          StreamCopier.CopyStream(src, dst, new StreamCopier.CopyProgressCallback(this.ReportProgress), -1);
      }
      else
      {
        //Remote-to-local-to-remote copying
        string tmpFile = AppHost.GetTempFileName();
        // The temporary file is deleted in finally, and cleanup errors are swallowed so they
        // cannot hide the transfer error.
        try
        {
          if(!srcHost.TryDownloadFile(action.SourceFilePath, tmpFile, out string srcError, null))
          {
            if(srcError != null)
              throw new Exception($"Error: {srcError}");
            else
              throw new Exception("Failed to download a file: unknown error");
          }

          if(!dstHost.UploadFiles(null, new FileMapping[] { new FileMapping(action.DestinationFilePath, tmpFile) }, null, null, null, null))
            throw new Exception($"Failed to upload {action.SourceFilePath}");
        }
        finally
        {
          try
          {
            if(File.Exists(tmpFile))
              File.Delete(tmpFile);
          }
          catch { }
        }
      }
    }
    else if(srcHost != null)
    {
      //Remote-to-local copying
      if(!srcHost.TryDownloadFile(action.SourceFilePath, action.DestinationFilePath, out var error, new VisualGDBExtensibility.SimpleProgressHandler(ReportProgress)))
      {
        if(error != null)
          throw new Exception($"Error: {error}");
        else
          throw new Exception("Failed to download a file: unknown error");
      }
    }
    else if(!dstHost.UploadFiles(null, new FileMapping[] { new FileMapping(action.DestinationFilePath, action.SourceFilePath) }, null, null, new BoundsChangedHandler(ReportFileCopyProgress), null))
      throw new Exception($"Failed to upload {action.SourceFilePath}");

    // The modification time is copied only when the source stamp could be read, keeping the
    // destination's time equal to the source's.
    if(srcDiff != null)
    {
      if(dstHost != null)
        dstHost.controller.SetModifiedTime(action.DestinationFilePath, srcDiff.ModifiedTime);
      else
        LocalHost.Instance.SetModifiedTime(action.DestinationFilePath, srcDiff.ModifiedTime);
    }
  }

  /// <summary>
  /// ReportProgress and ReportFileCopyProgress both forward byte totals to the progress reporter
  /// and do nothing without one. The file counts are ignored.
  /// </summary>
  public void ReportProgress(long totalKiB, long totalKiBToSave)
  {
    _progress?.ReportTaskProgress(totalKiB, totalKiBToSave, null);
  }

  void ReportFileCopyProgress(int filesCopied, int totalFilesToCopy, long totalKiB, long totalKiBToSave)
  {
    _progress?.ReportTaskProgress(totalKiB, totalKiBToSave, null);
  }

  void ReportSyncProgress(ProgressEventArgs status)
  {
    // A null status reports 0 of 0 with no action text.
    _progress?.ReportTaskProgress(status?.Done ?? 0, status?.Total ?? 0, status?.Action);
  }

  /// <summary>
  /// When no SDK is found, each Android handler logs an error and returns without throwing, so
  /// RunActionList counts the action as completed rather than failed.
  /// </summary>
  void RunAndroidCommandLineAction(VisualGDBProjectHelpers.AndroidCommandLineAction action)
  {
    AppendLogLine(action.ToString(), OutputLineType.Info);

    if(!AndroidToolchainDetector.Instance.HasSdk)
    {
      AppendLogLine("Android SDK path not specified. Skipping action execution!", OutputLineType.Error);
      return;
    }

    AdbClient adb = new AdbClient(SdkTools.AdbPath, null);

    if(!adb.RunInEnvironment(action.Command, action.Arguments, action.WorkingDirectory, action.Environment, action.AndroidDeviceName, new OutputLineHandler(AppendLogLine)))
      throw new Exception("Failed to execute a command on an Android device!");
  }

  void RunAndroidFileTransferAction(VisualGDBProjectHelpers.AndroidFileTransferAction action)
  {
    AppendLogLine(action.ToString(), OutputLineType.Info);

    if(!AndroidToolchainDetector.Instance.HasSdk)
    {
      AppendLogLine("Android SDK path not specified. Skipping action execution!", OutputLineType.Error);
      return;
    }

    AdbClient adb = new AdbClient(SdkTools.AdbPath, null);
    // The device is looked up by the serial in AndroidDeviceName. PushNotPull chooses the
    // direction of the copy.
    AdbClient.Device entry = AndroidLauncher.FindDeviceBySerial(action.AndroidDeviceName);

    if(action.PushNotPull)
      adb.PushFile(action.LocalFilePath, action.AndroidFilePath, entry, new OutputLineHandler(AppendLogLine));
    else
      adb.PullFile(action.AndroidFilePath, action.LocalFilePath, entry, new OutputLineHandler(AppendLogLine));
  }

  void RunAndroidDirectoryTransferAction(VisualGDBProjectHelpers.AndroidDirectoryTransferAction action)
  {
    AppendLogLine(action.ToString(), OutputLineType.Info);

    if(!AndroidToolchainDetector.Instance.HasSdk)
    {
      AppendLogLine("Android SDK path not specified. Skipping action execution!", OutputLineType.Error);
      return;
    }

    AdbClient adb = new AdbClient(SdkTools.AdbPath, null);
    AdbClient.Device entry = AndroidLauncher.FindDeviceBySerial(action.AndroidDeviceName);

    // This directory action only pulls from the device into the local directory.
    adb.PullFile(action.AndroidDirectory, action.LocalDirectory, entry, new OutputLineHandler(AppendLogLine));
  }

  /// <summary>
  /// Collects the local files that match the masks and the selected directories, then pushes them
  /// to AndroidDirectory relative to LocalDirectory.
  /// </summary>
  void RunAndroidSourceTransferAction(VisualGDBProjectHelpers.AndroidSourceTransferAction action)
  {
    AppendLogLine(action.ToString(), OutputLineType.Info);

    if(!AndroidToolchainDetector.Instance.HasSdk)
    {
      AppendLogLine("Android SDK path not specified. Skipping action execution!", OutputLineType.Error);
      return;
    }

    List<FileMapping> files;
    // Scan errors and skipped directories go to the log through DirectoryScanLogger instead of
    // ending the action.
    CollectFiles(action.LocalDirectory, action.IncludeSubdirectories, action.FileMasks, action.SelectedDirectories, out files, new DirectoryScanLogger(_ctx, new OutputLineHandler(AppendLogLine)));

    AppendLogLine(string.Format("Sending {0} files to the Android device.", files.Count), OutputLineType.Info);

    AdbClient adb = new AdbClient(SdkTools.AdbPath, null);

    if(!adb.PushFiles(files, action.LocalDirectory, action.AndroidDirectory, action.AndroidDeviceName, new OutputLineHandler(AppendLogLine)))
      throw new Exception("Failed to upload a directory to an Android device!");
  }

  /// <summary>
  /// includedFileMasks must not be null. selectedDirectories is honoured only when addSubdirs is
  /// true and the list is not empty. Otherwise localPath is scanned with addSubdirs as given.
  /// </summary>
  /// <summary>
  /// Marks a selected directory whose files are taken without its subfolders ("src/*"), as "*"
  /// alone does for the root.
  /// </summary>
  const string ThisFolderOnlySuffix = "/*";

  /// <summary>
  /// localPath is first corrected to its exact on-disk case and then passed as the base for every
  /// scan. The masks are compiled once and shared by all scans, and every match goes into the same
  /// list.
  /// </summary>
  protected void CollectFiles(string localPath, bool addSubdirs, List<string> includedFileMasks, List<string> selectedDirectories, out List<FileMapping> files, CommandRunner2.IErrorSink receiver, List<Regex> additionalExclusionMasks = null)
  {
    localPath = NativePath.GetExactCase(localPath);
    var includeMasks = new KeyValuePair<Regex, bool>[includedFileMasks.Count];

    for(int i = 0; i < includedFileMasks.Count; i++)
      includeMasks[i] = PathSegments.CreateRegexFromPattern(includedFileMasks[i], false);

    files = new List<FileMapping>();

    if(addSubdirs && selectedDirectories != null && selectedDirectories.Count != 0)
    {
      foreach(var dir in selectedDirectories)
      {
        // An entry ending with ThisFolderOnlySuffix has that suffix stripped and is scanned without
        // subfolders. "*" scans only the root without subfolders. Any other entry is scanned recursively.
        if(dir.EndsWith(ThisFolderOnlySuffix))
          CommandRunner2.CollectFiles(Path.Combine(localPath, dir.Substring(0, dir.Length - ThisFolderOnlySuffix.Length)), includeMasks, files, localPath, false, receiver, additionalExclusionMasks);
        else if(dir == "*")
          CommandRunner2.CollectFiles(localPath, includeMasks, files, localPath, false, receiver, additionalExclusionMasks);
        else
          CommandRunner2.CollectFiles(Path.Combine(localPath, dir), includeMasks, files, localPath, addSubdirs, receiver, additionalExclusionMasks);
      }
    }
    else
      CommandRunner2.CollectFiles(localPath, includeMasks, files, localPath, addSubdirs, receiver, additionalExclusionMasks);
  }

  /// <summary>
  /// These output members forward to the context's output only when both the context and the output
  /// exist; otherwise they do nothing.
  /// </summary>
  public void LogMessage(string s, OutputLineType type, CommandLineAction actionForFiltering = null)
  {
    _ctx?.Output?.LogMessage(s, type, actionForFiltering);
  }

  public void LogCommand(string cmdLine, CommandLineAction actionForFiltering)
  {
    _ctx?.Output?.LogCommand(cmdLine, actionForFiltering);
  }

  /// <summary>
  /// Returns the private abort event when a progress reporter created one; otherwise it returns the
  /// context's stop event.
  /// </summary>
  public EventWaitHandle GetStopEvent()
  {
    return _operationAbortedEvent ?? _ctx?.StopEvent;
  }

  public void SetBuildType(VirtualProjectBuildType buildType, bool flag)
  {
    _ctx?.Output?.SetBuildType(buildType, flag);
  }

  public void ClearOutput()
  {
    _ctx?.Output?.ClearOutput();
  }

  readonly PathSegments _ctx;
  readonly bool _allowDisabledActionLists;
  readonly ActionPathContext mFilePathResolver;
  /// <summary>
  /// May be null when no progress reporter was given and the context has no stop event.
  /// RunDelayAction, RunCommandLine and IsProgressStop all handle that case.
  /// </summary>
  EventWaitHandle _operationAbortedEvent;
  ILineSink _lineSink;
  IItemizedProgressReporter _progress;
  readonly bool _allowBackgroundCommands;
  readonly bool _logToProject;

  bool IsProgressStop()
  {
    // A non-blocking check of the stop event that returns false when there is no event.
    return _operationAbortedEvent?.WaitOne(0) ?? false;
  }

  /// <summary>
  /// Holds the current base directory and a stack of earlier ones. Scopes must be disposed in
  /// reverse order of creation, because each Dispose pops the stack.
  /// </summary>
  public class ActionPathContext
  {
    string _currentDirectory;
    Stack<string> _oldDirectories = new Stack<string>();
    /// <summary>
    /// Holds the full paths of the list files now running, compared case-insensitively.
    /// </summary>
    HashSet<string> _activeFiles = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

    public ActionPathContext(string currentDirectory)
    {
      _currentDirectory = currentDirectory;
    }

    /// <summary>
    /// A null or empty base leaves the path unchanged. Path.Combine returns localPath as is when it
    /// is rooted. Example: base "C:\proj\lists" with "common.xml" gives "C:\proj\lists\common.xml".
    /// </summary>
    internal string ResolvePath(string localPath)
    {
      if(string.IsNullOrEmpty(_currentDirectory))
        return localPath;

      return Path.Combine(_currentDirectory, localPath);
    }

    public IDisposable EnterScope(string fileBeingNavigated)
    {
      // Full paths are compared, so "sub\..\list.xml" and "list.xml" in the same base count as the
      // same file.
      if(_activeFiles.Contains(Path.GetFullPath(fileBeingNavigated)))
        throw new InvalidOperationException("Action list " + fileBeingNavigated + " is already being run");
      return new PathScope(this, fileBeingNavigated);
    }

    class PathScope : IDisposable
    {
      ActionPathContext _Parent;
      string _CurrentFile;

      public PathScope(ActionPathContext parent, string currentFile)
      {
        _Parent = parent;
        _CurrentFile = Path.GetFullPath(currentFile);
        _Parent._activeFiles.Add(_CurrentFile);

        _Parent._oldDirectories.Push(_Parent._currentDirectory);
        // The file's own directory becomes the base for any relative references inside it.
        _Parent._currentDirectory = Path.GetDirectoryName(currentFile);
      }

      public void Dispose()
      {
        _Parent._activeFiles.Remove(_CurrentFile);
        _Parent._currentDirectory = _Parent._oldDirectories.Pop();
      }
    }
  }

  /// <summary>
  /// Turns scan callbacks into log lines. Errors are always reported; skipped directories are
  /// reported only under verbose logging.
  /// </summary>
  class DirectoryScanLogger : CommandRunner2.IErrorSink
  {
    PathSegments _ctx;
    OutputLineHandler _handler;

    public DirectoryScanLogger(PathSegments ctx, OutputLineHandler handler)
    {
      _ctx = ctx;
      _handler = handler;
    }

    public void ReportError(Exception ex)
    {
      _handler?.Invoke(ex.Message, OutputLineType.Error);
    }

    public void ReportSkippedDirectory(string path)
    {
      if(Diagnostics4.VerboseLogging)
        _handler?.Invoke("Skipping " + path + " due to global excluded subdirectory list", OutputLineType.Raw);
    }
  }

  public class CustomActionListRunner
  {
    readonly PathSegments _ctx;
    readonly bool _allowDisabledActionLists;

    /// <summary>
    /// EnsureCustomEdition is called here, so constructing a runner is itself the edition check.
    /// </summary>
    public CustomActionListRunner(PathSegments ctx, bool allowDisabledActionLists)
    {
      _ctx = ctx;
      _ctx.EnsureCustomEdition();
      _allowDisabledActionLists = allowDisabledActionLists;
    }

    public void ExecuteActions(NamedCustomActionList actionList)
    {
      // A null or empty list does nothing, and no message box is shown.
      if(actionList == null || actionList.List.Count < 1)
        return;

      // A background list runs on a new thread without progress UI. Its status text is set and
      // cleared through AppHost.Invoke, and any escaping exception goes only to the diagnostic
      // log. No message box is shown and no failure count is returned.
      if(actionList.RunInBackground)
      {
        var thread = new Thread(() =>
        {
          try
          {
            AppHost.Invoke(() => AppHost.ActionRunner.ActiveSession.SetStatus("Running custom action list..."));
            RunActionList(null, actionList.List);
            AppHost.Invoke(() => AppHost.ActionRunner.ActiveSession.SetStatus(null));
          }
          catch(Exception ex)
          {
            Diagnostics2.Log.Error(ex, "failed to execute a background action list");
          }
        });

        if(Platform2.CurrentPlatform == 0)
          thread.SetApartmentState(ApartmentState.STA);

        thread.Start();
        return;
      }

      var actionNames = actionList.List.Select(a => a.ToString());
      // Runs under itemized progress whose item names are the actions' ToString texts in list
      // order. The returned failure count selects the message below.
      int failedCount = AppHost.ActionRunner.RunItemized<int>(new ItemizedAction<int>(progress => RunActionList(progress, actionList.List)), "Executing actions...", default(ErrorHandler), actionNames.ToArray());

      // The message box appears only when the project's shortcut settings request it. Ticking its
      // check box turns the setting off and saves the settings at once; SaveOrThrow raises an
      // exception if saving fails.
      if(_ctx.ProjectSettings.CustomShortcuts?.ShowMessageAfterExecuting ?? false)
      {
        AdvancedMessageBox messageBox;
        if(failedCount != 0)
          messageBox = new AdvancedMessageBox(AppHost.GUIService, "Failed executing custom shortcut. See the Output pane for more details.", "VisualGDB", CommonMessageBoxImageType.Warning, "Do not show this message again", new AdvancedMessageBox.ButtonDescription[] { (AdvancedMessageBox.ButtonDescription)CommonDialogResult.OK });
        else
          messageBox = new AdvancedMessageBox(AppHost.GUIService, "The custom shortcut was executed successfully. See the Output pane for more details.", "VisualGDB", CommonMessageBoxImageType.Info, "Do not show this message again", new AdvancedMessageBox.ButtonDescription[] { (AdvancedMessageBox.ButtonDescription)CommonDialogResult.OK });

        AppHost.GUIService.ShowModalWindowSync(messageBox);

        if(messageBox.CheckBoxIsChecked)
        {
                    _ctx.ProjectSettings.CustomShortcuts.ShowMessageAfterExecuting = false;
                    _ctx.ProjectSettings.SaveOrThrow();
        }
      }
    }

    /// <summary>
    /// Unlike RunActions, this keeps going after a failed action. Example: if the second of three
    /// actions throws an IOException and the third throws OperationCanceledException, both are
    /// logged and the method returns 1. The runner logs to the project, allows background commands
    /// and uses an expanded output sink, which is finished when the runner is disposed.
    /// </summary>
    int RunActionList(IItemizedProgressReporter progress, List<CustomActionBase> actions)
    {
      using(var runner = new ProcessSignals(_ctx, NodeExpansionMode.Expanded, _allowDisabledActionLists, true, true, progress))
      {
        int failedCount = 0;

        foreach(var action in actions)
        {
          // Disabled actions are logged here as warnings rather than at Info level. They report
          // neither completion nor failure to the progress reporter.
          if(action.SkipWhenRunningCommandList)
            runner.AppendLogLine(string.Format("Skipping disabled action: {0}", action), OutputLineType.Warning);
          else
          {
            try
            {
              runner.RunAction(action);
              progress?.ReportTaskCompletion(true);
            }
            catch(Exception ex)
            {
              if(!(ex is OperationCanceledException))
                failedCount++;

              Diagnostics2.Log.Error(ex, "failed to execute a custom action");
              runner.AppendLogLine(ex.Message, OutputLineType.Error);
              progress?.ReportTaskCompletion(false);
            }
          }
        }

        if(failedCount != 0)
          runner.AppendLogLine("Failed executing custom shortcut. See the log above for more details.", OutputLineType.Raw);
        else
          runner.AppendLogLine("The custom shortcut was executed successfully. See the log above for more details.", OutputLineType.Raw);

        return failedCount;
      }
    }
  }
}
