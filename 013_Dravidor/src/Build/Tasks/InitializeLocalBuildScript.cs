/*
 * Creates, or truncates, the local build script and writes only its batch header: echo suppression
 * and two REM notes. Any failure is logged as an error and fails the task.
 */
using System;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System.IO;
using VisualGDB.MSBuild;
using VisualGDB.Backend;

namespace Dravidor.Build.Tasks
{
    public class InitializeLocalBuildScript : RemoteTaskBase
    {
        [Required]
        public string LocalBuildScript { get; set; }
        public override bool Execute()
        {
            try
            {
                // The second argument false means an existing script is overwritten, so each run
                // starts the file from an empty state.
                using (var sw = new StreamWriter(LocalBuildScript, false))
                {
                    sw.WriteLine("@echo off");
                    sw.WriteLine("REM Run this file to build the project outside of the IDE.");
                    sw.WriteLine("REM WARNING: if using a different machine, copy the .rsp files together with this script.");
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
