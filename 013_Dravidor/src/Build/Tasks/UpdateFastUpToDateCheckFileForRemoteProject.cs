/*
 * Records the files from a remote project's source transfer cache, with their timestamps, in the
 * fast up-to-date check database. It uses the project information cached by
 * InitializeBuiltProjectContext for the same settings file. Every failure, including a missing
 * cache entry, becomes a warning, and the task still returns true.
 */
using System;
using System.Linq;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using VisualGDB.MSBuild;
using System.IO;
using FenteRel;

namespace Dravidor.Build.Tasks
{
    public class UpdateFastUpToDateCheckFileForRemoteProject : RemoteTaskBase
    {
        public UpdateFastUpToDateCheckFileForRemoteProject()
        {
            VisualGDBAssemblyLocator.Initialize();
        }

        [Required]
        public string VisualGDBSettingsFile { get; set; }

        [Required]
        public string TargetPath { get; set; }

        [Required]
        public string FastUpToDateCheckDatabaseFile { get; set; }
        public string ProjectName { get; set; }

        public override bool Execute()
        {
            try
            {
                // GetCachedInfoForProject throws if InitializeBuiltProjectContext has not run for
                // this settings file. That exception ends up as a warning in the catch below.
                using (var helper = new BuildHelper(VisualGDBSettingsFile, ProjectName, InitializeBuiltProjectContext.GetCachedInfoForProject(VisualGDBSettingsFile), new BuildLogOutputAdapter(Log, MessageQueueingMode.None), VisualGDB.MSBuild.MSBuildActionType.PrepareRemoteBuild, null))
                {
                    var sourceTransferCache = helper.ReadSourceTransferCache();
                    // A null transfer cache means there is nothing to record, so the database file
                    // is left untouched.
                    if (sourceTransferCache == null)
                        return true;
                    var timestampedFiles = sourceTransferCache.ToArray();
                    if (timestampedFiles.Length > 0)
                    {
                        var fdd = new FastDependencyDatabase(FastDependencyDatabase.DependencyRecordSource.FileTransfer);
                        foreach (var f in timestampedFiles)
                        {
                            // Files that no longer exist locally are left out, so the database
                            // only lists paths present at save time. The database is saved only
                            // when the cache had at least one entry.
                            if (File.Exists(f.Path))
                                fdd.AddRecord(f.Path, f.Timestamp);
                        }
                        fdd.Save(FastUpToDateCheckDatabaseFile, true, true);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.LogWarningFromException(ex);
                return true;
            }
        }
    }
}
