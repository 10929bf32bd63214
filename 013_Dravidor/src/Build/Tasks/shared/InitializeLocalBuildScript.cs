/*
 * Creates the local build script file, replacing any existing content, and writes its opening
 * lines: echo off and two REM notes. If the file cannot be written, the error is logged and the
 * task returns false.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;
using System.IO;
using Dravidor.Build.Tasks;
using VisualGDB.MSBuild;

namespace Dravidor.build.tasks.shared
{
    public class InitializeLocalBuildScript : RemoteTaskBase
    {
        [Required]
        public string LocalBuildScript { get; set; }

        public override bool Execute()
        {
            try
            {
                // With append set to false, an existing script is truncated rather than extended.
                using (StreamWriter sw = new StreamWriter(LocalBuildScript, false))
                {
                    sw.WriteLine("@echo off");
                    sw.WriteLine("REM Run this file to build the project outside of the IDE.");
                    sw.WriteLine("REM WARNING: if using a different machine, copy the .rsp files together with this script.");
                }
                return true;
            }
            catch (Exception ex)
            {
                SmartSwitchTask.LogErrorFromExceptionEx(base.Log, ex);
                return false;
            }
        }
    }
}
