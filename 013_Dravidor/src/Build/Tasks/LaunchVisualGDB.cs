/*
 * Runs a VisualGDB build action on a worker thread while the MSBuild thread writes the log.
 * Messages from BuildHelper.LaunchBuildAction go into a blocking BuildLogOutputAdapter, and this
 * thread drains them until the worker sets its done flag. Cancellation uses a named event whose
 * name is passed to the action. On failure, the task can mark a fast up-to-date database dirty
 * before logging the error and returning false.
 */
using System;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using FenteRel;
using VisualGDB.MSBuild;
using VisualGDB.Backend;

namespace Dravidor.Build.Tasks
{
    public class LaunchVisualGDB : RemoteTaskBase, ICancelableTask
    {
        [Required]
        public string Action { get; set; }

        [Required]
        public string SettingsFile { get; set; }
        public string GeneratedMakefile { get; set; }
        public string RemoteBuildTool { get; set; }

        [Required]
        public string TargetPath { get; set; }
        public string SolutionPath { get; set; }
        public string FastUpToDateCheckDatabaseFile { get; set; }
        public string ProjectPath { get; set; }

        System.Threading.EventWaitHandle _CancelEvent;

        public override bool Execute()
        {
            using (BuildLogOutputAdapter adapter = new BuildLogOutputAdapter(Log, MessageQueueingMode.Blocking))
            {
                try
                {
                    // A fresh GUID in the name keeps each run's cancel event distinct. The action
                    // receives only the name, not the handle.
                    string cancelEventName = "VisualGDB_CancelEvent_" + Guid.NewGuid().ToString();
                    _CancelEvent = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset, cancelEventName);

                    Exception threadException = null;
                    bool done = false;
                    // Any exception from the worker is stored in threadException and rethrown on
                    // this thread after the loop, so it reaches the catch block below.
                    var thread = new System.Threading.Thread(delegate ()
                    {
                        try
                        {
                            BuildHelper.LaunchBuildAction(Action, SettingsFile, GeneratedMakefile, TargetPath, SolutionPath, ProjectPath, cancelEventName, adapter, RemoteBuildTool);
                        }
                        catch (Exception ex)
                        {
                            threadException = ex;
                        }
                        finally
                        {
                            // done is set before the semaphore is released, so the drain loop is
                            // woken only after the flag shows the worker has finished.
                            done = true;
                            adapter.ReleaseSemaphore();
                        }
                    });

                    thread.Start();
                    do
                        adapter.OutputQueuedMessages();
                    while (!done);

                    if (threadException != null)
                        throw new System.Reflection.TargetInvocationException(threadException);

                    return true;
                }
                catch (Exception ex)
                {
                    if (!string.IsNullOrEmpty(FastUpToDateCheckDatabaseFile))
                    {
                        try
                        {
                            // The database is marked dirty so a failed build is not later treated
                            // as up to date. Errors while marking are swallowed, so they cannot
                            // hide the original failure.
                            FastDependencyDatabase.MarkDirty(FastUpToDateCheckDatabaseFile, true, true);
                        }
                        catch { }
                    }

                    SmartSwitchTask.LogErrorFromExceptionEx(Log, ex, adapter.ErrorsReported);
                    return false;
                }
                finally
                {
                    // The field is cleared before disposal, so a late Cancel call sees null
                    // instead of a disposed handle.
                    var cancelEvent = _CancelEvent;
                    _CancelEvent = null;
                    cancelEvent?.Dispose();
                }
            }
        }

        public void Cancel()
        {
            // Setting the manual-reset event signals the running action by name. When no build is
            // running, the field is null and nothing happens.
            _CancelEvent?.Set();
        }
    }
}
