/*
 * Rebuilds the fast up-to-date check database from scratch: it ensures the directory exists,
 * deletes any old file, records the last-write time of each existing extra dependency, and saves
 * the result.
 */
using System;
using System.IO;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;

namespace Dravidor.Build.Tasks
{
	public class InitializeFastUpToDateCheckFile : Microsoft.Build.Utilities.Task
	{
		[Microsoft.Build.Framework.Required]
		public string FastUpToDateCheckDatabaseFile { get; set; } = null;
		public string[] ExtraDependencies { get; set; }

		public override bool Execute()
		{
			try
			{
				string dir = Path.GetDirectoryName(FastUpToDateCheckDatabaseFile);
				// GetDirectoryName returns an empty string for a bare file name, and then no
				// directory is created.
				if(dir.Trim() != "")
					Directory.CreateDirectory(dir);

				if(File.Exists(FastUpToDateCheckDatabaseFile))
					File.Delete(FastUpToDateCheckDatabaseFile);

				FenteRel.FastDependencyDatabase db = new FenteRel.FastDependencyDatabase(FenteRel.FastDependencyDatabase.DependencyRecordSource.None);
				// Empty entries and files that don't exist are skipped, and the rest are stored
				// under their full paths.
				foreach (var dep in ExtraDependencies)
					if(!string.IsNullOrEmpty(dep))
						if(File.Exists(dep))
							db.AddRecord(Path.GetFullPath(dep), File.GetLastWriteTime(dep));
				// With append false the file is truncated, so only these records and the None
				// source flag are written.
				db.Save(FastUpToDateCheckDatabaseFile, false, true);
				return true;
			}
			catch(Exception ex)
			{
				SmartSwitchTask.LogErrorFromExceptionEx(Log, ex, false);
				return false;
			}
		}
	}
}
