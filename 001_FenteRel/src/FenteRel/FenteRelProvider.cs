/*
 * Provides an up-to-date check for Visual C++ projects with the FenteRelProvider capability. It
 * decides whether a Build can be skipped by comparing a dependency database of file timestamps
 * against the disk. IsUpToDateAsync takes a project read lock, reads project properties, locates
 * the database and, for local builds, the primary output, then requires every recorded file to
 * exist with an identical write time. FastDependencyDatabaseWithCache adds a record for a path
 * only when that path is not already recorded. Any missing prerequisite or exception answers "not
 * up to date", so the build runs.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.Build;
using System.Reflection;

namespace FenteRel
{
	public class FastDependencyDatabaseWithCache : FastDependencyDatabase
	{
		public FastDependencyDatabaseWithCache(DependencyRecordSource source) : base(source)
		{
		}

		
		/// <summary>
		/// The first timestamp recorded for a path wins, because later calls for it return early.
		/// With skipIfMissing set, a nonexistent file is left out rather than recorded. Otherwise
		/// the override, or the file's current write time, is stored.
		/// </summary>
		public void AddFileIfNotAddedBefore(string path, bool skipIfMissing = false, DateTime? timestampOverride = null)
		{
			if (_Records.ContainsKey(path))
				return;

			if (skipIfMissing && !File.Exists(path))
				return;

			AddRecord(path, timestampOverride ?? File.GetLastWriteTime(path));
		}
	}


	[AppliesTo("VisualC & FenteRelProvider")]
	[Export(typeof(IBuildUpToDateCheckProvider))]
	public class FenteRelProvider : IBuildUpToDateCheckProvider
	{
		public FenteRelProvider()
		{
		}

		[Import(RequiredCreationPolicy = CreationPolicy.Shared)]
		private ConfiguredProject ConfiguredProject { get; set; }

		[Import(RequiredCreationPolicy = CreationPolicy.Shared)]
		private IProjectLockService ProjectLockService { get; set; }

		public async Task<bool> IsUpToDateAsync(BuildAction buildAction, TextWriter logger, CancellationToken cancellationToken = default(CancellationToken))
		{
			// Only a plain Build is checked; every other action reports out of date.
			if (buildAction != BuildAction.Build)
				return false;

			// The read lock stays held for the whole check, including the file comparisons, and
			// the using block releases it.
			using (ProjectLockReleaser lockResult = await ProjectLockService.ReadLockAsync(cancellationToken))
			{
				var project = await lockResult.GetProjectAsync(ConfiguredProject, cancellationToken);

				// The check is opt-in per project, and any value other than exactly "true"
				// disables it.
				if (project.GetPropertyValue("FastUpToDateCheckEnabled") != "true")
				{
					return false;
				}

				var databaseFile = project.GetPropertyValue("FastUpToDateCheckDatabaseFile");
				if (string.IsNullOrEmpty(databaseFile))
					return false;

				var projectDirectory = project.GetPropertyValue("ProjectDir");

				// Relative property values are resolved against ProjectDir, while Path.Combine
				// returns an absolute databaseFile unchanged.
				databaseFile = Path.Combine(projectDirectory, databaseFile);
				if (!File.Exists(databaseFile))
					return false;

				var remoteBuild = project.GetPropertyValue("RemoteBuildHost");

				string primaryOutput = null;
				// A local primary output is required only when RemoteBuildHost is empty. Otherwise
				// primaryOutput stays null and the final match is not enforced.
				if (remoteBuild == "")
				{
					primaryOutput = project.GetPropertyValue("TargetPath");
					primaryOutput = Path.Combine(projectDirectory, primaryOutput);

					if (!File.Exists(primaryOutput))
						return false;
				}



				bool pathMatched = false;
				try
				{
					var db = new FastDependencyDatabase(databaseFile);
					if (!db.IsValid)
						return false;



					//If we've been using the Remote Build, we treat the file list dependency as a valid database even if it doesn't contain any other file references
					if ((db.PresentSourcesAndFlags & FastDependencyDatabase.DependencyRecordSource.FileTransfer) != FastDependencyDatabase.DependencyRecordSource.FileTransfer)
					{
						// Without a file-transfer record, the database counts only if it holds
						// compiler records and at least one linker, librarian or custom-tool
						// record.
						if ((db.PresentSourcesAndFlags & FastDependencyDatabase.DependencyRecordSource.Compiler) == 0)
							return false;

						if ((db.PresentSourcesAndFlags & (FastDependencyDatabase.DependencyRecordSource.Linker | FastDependencyDatabase.DependencyRecordSource.Librarian | FastDependencyDatabase.DependencyRecordSource.CustomTool)) == 0)
							return false;
					}

					foreach (var kv in db.AllData)
					{
						if(!File.Exists(kv.Key))
							return false;

						// Timestamps must match exactly, so both a newer and an older file count
						// as changed.
						if (File.GetLastWriteTime(kv.Key) != kv.Value)
							return false;

						// This records whether the database lists the project's own output,
						// ignoring case. With a null primaryOutput no key matches, but the check
						// below then ignores pathMatched.
						if (StringComparer.InvariantCultureIgnoreCase.Compare(kv.Key, primaryOutput) == 0)
							pathMatched = true;
					}

					if (!pathMatched && primaryOutput != null)
						return false;	//This can happen if the database has been moved to another project and we don't want to claim it as a valid substitute for that project's artifacts

					return true;
				}
				catch
				{
					// Any failure reading the database or the file system makes the build run
					// rather than be skipped.
					return false;
				}
			}
		}

		public async Task<bool> IsUpToDateCheckEnabledAsync(CancellationToken cancellationToken = default(CancellationToken))
		{
			// The check always reports itself as enabled; the real opt-in is the
			// FastUpToDateCheckEnabled property read in IsUpToDateAsync.
			return true;
		}

	}
}
