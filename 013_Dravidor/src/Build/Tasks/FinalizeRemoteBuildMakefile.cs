/*
 * Appends the closing rules to a remote build makefile, but only when the remote build tool parses
 * as Make; for any other tool it writes nothing and succeeds. It adds a target that creates the
 * object file directories, declares the phony targets, and wires prepare and build to their
 * prerequisites. Any exception is logged as an error and the task returns false.
 */
using System;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System.IO;
using VisualGDB.MSBuild;
using VisualGDB.Backend;

namespace Dravidor.Build.Tasks
{
    public class FinalizeRemoteBuildMakefile : RemoteTaskBase
    {
        [Required]
        public string RemoteBuildMakefile { get; set; }

        public string RemoteBuildTool { get; set; }
        public ITaskItem[] SelectedFiles { get; set; }

        public override bool Execute()
        {
            try
            {
                var buildTool = VisualGDBTask.ParseToolType(RemoteBuildTool);
                if (buildTool == RemoteBuildToolType.Make)
                {
                    // The file is opened for append, so these rules follow whatever was already
                    // written, and NewLine is "\n" so make sees Unix line endings.
                    using (var sw = new StreamWriter(RemoteBuildMakefile, true) { NewLine = "\n" })
                    {
                        sw.WriteLine();
                        sw.WriteLine("CreateObjectFileDirectories:");
                        // The ifneq guard skips mkdir when OBJECT_FILE_DIRECTORIES expands empty,
                        // so the recipe never runs a bare "mkdir -p". The tab before mkdir is what
                        // marks the line as a recipe.
                        sw.WriteLine("ifneq ($(OBJECT_FILE_DIRECTORIES),)");
                        sw.WriteLine("\tmkdir -p $(OBJECT_FILE_DIRECTORIES)");
                        sw.WriteLine("endif");
                        sw.WriteLine();
                        sw.WriteLine(".PHONY: $(PREPARE_TARGETS) prepare build CreateObjectFileDirectories all");

                        // Compile targets join FINAL_TARGETS only when at least one file is
                        // selected; a null or empty list leaves FINAL_TARGETS as it was.
                        if (SelectedFiles != null && SelectedFiles.Length > 0)
                            sw.WriteLine("FINAL_TARGETS += $(CLCOMPILE_TARGETS)");

                        sw.WriteLine("$(PREPARE_TARGETS): CreateObjectFileDirectories");
                        sw.WriteLine("prepare: CreateObjectFileDirectories $(PREPARE_TARGETS)");
                        sw.WriteLine("build: $(FINAL_TARGETS)");
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                SmartSwitchTask.LogErrorFromExceptionEx(Log, ex);
                return false;
            }
        }
    }
}
