/*
 * Maintains the view state of an editor bar that reports header discovery for one source file.
 * Each discovery state passed to UpdateIfNeeded sets the status text and the review button
 * caption. The same call updates the MissingHeaders and DiscoveredDirectories collections in
 * place, matching entries by position, so bound views see only the entries that changed. A project
 * settings accessor is created on first need and shared by directory mapping, configuration change
 * suggestions, the high-level tip, the remote file locator and the add-to-settings action; Dispose
 * releases it and makes later updates return early. Events from the remote file locator and from
 * the tip either update properties or queue a background reparse, and the user actions forward to
 * the project's code sense object and report their exceptions instead of throwing them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using CppProjectEngine.Interfaces;
using MeldeTia.Tools;
using GalleRio.CppEngine;
using HeaderDiscoveryCancelMode = CppProjectEngine.Interfaces.HeaderDiscoveryCancelMode;
using HeaderDiscoveryMode = CppProjectEngine.Interfaces.HeaderDiscoveryMode;
using HeaderDiscoveryViewMode = CppProjectEngine.Interfaces.HeaderDiscoveryViewMode;
using IRemoteFileLocator = CppProjectEngine.Interfaces.IRemoteFileLocator;
namespace CppProjectEngine.SourceBars
{
	/// <summary>
	/// Exposes the state through property change notifications, so every setter below that calls
	/// OnPropertyChanged drives the bound view.
	/// </summary>
	public class HeaderDiscoveryBarModel : ObservableBase, IHeaderDiscoveryBarModel, ITopSourceBarModel, IDisposable
	{
		/// <summary>
		/// The editor context that supplies the code sense object, document, logger and parse
		/// results for every member of this class.
		/// </summary>
		public readonly EditorContext SourceFile;
		private HeaderDiscoveryState _LastKnownState;
		/// <summary>
		/// Stays null until ProvideCachedSettingsAccessor succeeds; while it is null, directory
		/// entries, tips and settings changes are skipped.
		/// </summary>
		private IProjectSettingsAccessor _CachedSettingsAccessor;
		private bool _Disposed;
		/// <summary>
		/// Set after the first creation attempt even when no locator was returned, so
		/// TryCreateRemoteFileLocator runs at most once per instance.
		/// </summary>
		private bool _RemoteFileLocatorCreated;
		/// <summary>
		/// Holds either the supported add contexts or a single error entry; once set, the getter
		/// never recomputes it.
		/// </summary>
		private DiscoveredHeaderDirectoryAddContext[] _CachedDirectoryAddContexts;
		private IntelliSenseSetupProgressObject _RepairStatus;
		private RemoteFileLocatorHint _RemoteFileLocatorHint;
		private IHighLevelHeaderDiscoveryTip _HighLevelTip;
		private string _StatusText;
		private DiscoveredRemoteFilesSummary _DiscoveredRemoteItems;
		private bool _IsActiveSearchInProgress;
		private string _ReviewButtonText;
		/// <summary>
		/// Names of the headers left unresolved by the last update; IgnoreSourceFiles uses them
		/// when no specific file is given.
		/// </summary>
		private string[] _UnresolvedFileNames;
		private IRemoteFileLocator _RemoteFileLocator;
		/// <summary>
		/// The missing header list most recently sent to the tip provider with
		/// queryChangesImmediately set.
		/// </summary>
		private MissingHeaderFile[] _LastCheckedMissingHeaders;

		private PathUtilities2 Service
		{
			get
			{
				return SourceFile.CodeSense.Host;
			}
		}
		public MissingHeaderFileList MissingHeaders
		{
			get;
		} = new MissingHeaderFileList();

		public DiscoveredHeaderDirectoryList DiscoveredDirectories
		{
			get;
		} = new DiscoveredHeaderDirectoryList();

		/// <summary>
		/// Runs the first update at once, so the bar has its text and lists as soon as it is
		/// constructed.
		/// </summary>
		public HeaderDiscoveryBarModel(EditorContext sourceFile, HeaderDiscoveryState state)
		{
			SourceFile = sourceFile;
			UpdateIfNeeded(state);
		}

		/// <summary>
		/// Setting the flag first makes any later UpdateIfNeeded call return before it touches the
		/// collections.
		/// </summary>
		public void Dispose()
		{
			this._Disposed = true;
			IProjectSettingsAccessor cachedSettingsAccessor = this._CachedSettingsAccessor;
			if (cachedSettingsAccessor != null)
			{
				cachedSettingsAccessor.Dispose();
			}
			this._CachedSettingsAccessor = null;
		}

		public void DoPeriodicUpdates()
		{
		}

		/// <summary>
		/// Plural ending for counts in messages: 1 gives "", while 0 and 2 give "s".
		/// </summary>
		private static string Suffix(int count)
		{
			return (count == 1) ? "" : "s";
		}

		/// <summary>
		/// Queues the reparse on the dispatcher at background priority and returns at once; an
		/// exception from Update is logged there and never reaches the caller.
		/// </summary>
		public void RequestReparse()
		{
			this.SourceFile.CodeSense.Host.Services.Dispatcher.InvokeAsync(delegate()
			{
				try
				{
					this.SourceFile.Document.Update(UpdateKinds.Reparse);
				}
				catch (Exception ex)
				{
					this.SourceFile.Logger.LogException(ex, "while trying to initiate a reparse for " + this.SourceFile.FilePath, ProbeOptions.None);
				}
				return;
			}, DispatchPriority.Background);
		}

		public void UpdateIfNeeded(HeaderDiscoveryState discoveryState)
		{
			try
			{
				if (this._Disposed)
				{
					return;
				}
				this._LastKnownState = discoveryState;
				// Removes duplicates by name and keeps the first record with each name; records
				// with a null name are dropped, and a null Files array becomes an empty one.
				HeaderDiscoveryState.FileRecord[] uniqueRecords = ((discoveryState.Files != null) ? (from f in discoveryState.Files
				where f.Name != null
				select f).Distinct(new HeaderDiscoveryBarModel.FileRecordComparerByName()).ToArray<HeaderDiscoveryState.FileRecord>() : null) ?? new HeaderDiscoveryState.FileRecord[0];
				HeaderDiscoveryState.FileRecord[] unresolved = (from f in uniqueRecords
				where string.IsNullOrEmpty(f.ResolvedPath)
				select f).ToArray<HeaderDiscoveryState.FileRecord>();
				this._UnresolvedFileNames = (from f in unresolved
				select f.Name).ToArray<string>();
				// A non-negative CurrentFileIndex means a search is running; any negative value
				// means the search has finished.
				if (discoveryState.CurrentFileIndex >= 0)
				{
					this.IsActiveSearchInProgress = true;
					string text = "Searching for ";
					// Example: Files [a.h, b.h, c.h] all unresolved, CurrentFileIndex 1 and
					// CurrentDirectory /inc give "Searching for b.h and 2 other files in /inc...".
					// An index past the end of Files gives "Searching for missing files".
					text = ((discoveryState.Files != null && discoveryState.CurrentFileIndex < discoveryState.Files.Length) ? (text + discoveryState.Files[discoveryState.CurrentFileIndex].Name) : (text + "missing files"));
					if (unresolved.Length > 1)
					{
						text += string.Format(" and {0} other file{1}", unresolved.Length - 1, HeaderDiscoveryBarModel.Suffix(unresolved.Length - 1));
					}
					if (!string.IsNullOrEmpty(discoveryState.CurrentDirectory) && discoveryState.CurrentFileIndex != -1)
					{
						text = text + " in " + discoveryState.CurrentDirectory;
					}
					text += "...";
					this.SetNormalStatusText(text);
					this.ReviewButtonText = "Review...";
				}
				else
				{
					this.IsActiveSearchInProgress = false;
					string message;
					// Example: unresolved [x.h, y.h] gives "Could not find x.h and 1 other file.";
					// with nothing unresolved and one found directory it gives "Found 1 additional
					// include directory required by the current file".
					if (unresolved.Length != 0)
					{
						message = "Could not find " + unresolved[0].Name;
						if (unresolved.Length > 1)
						{
							message += string.Format(" and {0} other file{1}", unresolved.Length - 1, HeaderDiscoveryBarModel.Suffix(unresolved.Length - 1));
						}
						message += ".";
						this.ReviewButtonText = "Review...";
					}
					else
					{
						int directoryCount = ((discoveryState.FoundDirectories != null) ? discoveryState.FoundDirectories.Length : 0);
						string noun = (directoryCount == 1) ? "directory" : "directories";
						message = string.Format("Found {0} additional include {1} required by the current file", directoryCount, noun);
						this.ReviewButtonText = "Add to Project Properties...";
					}
					this.SetNormalStatusText(message);
				}
				// Sorting by lower-cased name keeps the order stable between updates, so
				// TranslateMissingFileList can reuse entries by position.
				IOrderedEnumerable<HeaderDiscoveryState.FileRecord> headerFiles = from f in uniqueRecords
				orderby f.Name.ToLower()
				select f;
				this.TranslateMissingFileList(this.MissingHeaders, headerFiles);
				// Switches to the directory view only the first time nothing is unresolved;
				// clearing the flag keeps later updates from overriding the user's choice of view.
				if (unresolved.Length == 0 && this._AutoSwitchToDirectoryViewPending)
				{
					this._AutoSwitchToDirectoryViewPending = false;
					this.ViewMode = HeaderDiscoveryViewMode.Directories;
				}
				int index = 0;
				List<string> foundDirectories = discoveryState.FoundDirectories.EnsureNotNull<string>().ToList<string>();
				// Suggested configuration changes come from the accessor only if it already exists
				// at this point; otherwise there are none for this update.
				SuggestedConfigurationChange[] configurationChanges = this._CachedSettingsAccessor?.TranslateFoundDirectoriesToConfigurationChanges(foundDirectories);
				using (List<string>.Enumerator enumerator = foundDirectories.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						string dir = enumerator.Current;
						// If no accessor can be created, this directory gets no entry and index
						// does not advance.
						this.ProvideCachedSettingsAccessor();
						if (this._CachedSettingsAccessor != null)
						{
							if (index < this.DiscoveredDirectories.Directories.Count)
							{
								DiscoveredIncludePath discoveredIncludePath = this.DiscoveredDirectories.Directories[index] as DiscoveredIncludePath;
								// An existing entry at the same position for the same directory is
								// kept and only its file list is refreshed; otherwise a new mapped
								// entry replaces it or is appended.
								if (CppSession.PathsMatch((discoveredIncludePath != null) ? discoveredIncludePath.Directory.OriginalDirectory : null, dir))
								{
									this.DiscoveredDirectories.Directories[index].DiscoveredFiles = (from f in this.MissingHeaders.Files
									where f.MatchesDirectory(dir)
									select f.Name).ToArray<string>();
									index++;
									continue;
								}
							}
							DiscoveredIncludePath item = new DiscoveredIncludePath(this._CachedSettingsAccessor.MapDirectoryPath(dir), (from f in this.MissingHeaders.Files
							where f.MatchesDirectory(dir)
							select f.Name).ToArray<string>());
							if (index >= this.DiscoveredDirectories.Directories.Count)
							{
								this.DiscoveredDirectories.Directories.Add(item);
							}
							else
							{
								this.DiscoveredDirectories.Directories[index] = item;
							}
							index++;
						}
					}
				}
				// Removes the leftover include path entries past index but keeps the suggestion
				// entries, so the next loop can compare them with the new suggestions by position.
				int j = index;
				while (j < this.DiscoveredDirectories.Directories.Count)
				{
					if (this.DiscoveredDirectories.Directories[j] is SuggestedConfigurationChange)
					{
						j++;
					}
					else
					{
						this.DiscoveredDirectories.Directories.RemoveAt(j);
					}
				}
				// Suggestions follow the include paths. An entry that IsMatch accepts is kept, a
				// different one is replaced, and missing ones are appended. Example: [I1, I2, I3,
				// S1, S2] with two matching directories and one suggestion matching S1 ends as
				// [I1, I2, S1].
				foreach (SuggestedConfigurationChange suggestedConfigurationChange in configurationChanges.EnsureNotNull<SuggestedConfigurationChange>())
				{
					if (index >= this.DiscoveredDirectories.Directories.Count)
					{
						this.DiscoveredDirectories.Directories.Add(suggestedConfigurationChange);
					}
					else if ((this.DiscoveredDirectories.Directories[index] as SuggestedConfigurationChange)?.IsMatch(suggestedConfigurationChange) != true)
					{
						this.DiscoveredDirectories.Directories[index] = suggestedConfigurationChange;
					}
					index++;
				}
				while (index < this.DiscoveredDirectories.Directories.Count)
				{
					this.DiscoveredDirectories.Directories.RemoveAt(index);
				}
				// These two read the MissingHeaders list that was just rebuilt, so they must run
				// after it.
				this.UpdateRemoteFileLocator();
				this.UpdateHighLevelTip();
				using (SharedResource.ResourceHandle handle = this.SourceFile.AcquireParseResult(false, true))
				{
					// Checks only when discovery reported files and this parse result's version
					// has not been handled yet.
					if (handle != null && handle.Target != null && ((discoveryState.Files != null) ? discoveryState.Files.Length : 0) != 0 && handle.Target.Version != this.SourceFile.LastParsedVersion)
					{
						// Compares the non-empty include directories used by that parse with the
						// non-empty directories found now.
						string[] previousDirs = handle.Target.Result.IncludeDirectories;
						string[] filteredPreviousDirs;
						if (previousDirs == null)
						{
							filteredPreviousDirs = null;
						}
						else
						{
							IEnumerable<string> source = from x in previousDirs
							where !string.IsNullOrEmpty(x)
							select x;
							filteredPreviousDirs = source.ToArray<string>();
						}
						string[] oldDirs = filteredPreviousDirs ?? new string[0];
						string[] currentDirs = discoveryState.FoundDirectories;
						string[] filteredCurrentDirs;
						if (currentDirs == null)
						{
							filteredCurrentDirs = null;
						}
						else
						{
							IEnumerable<string> source2 = from x in currentDirs
							where !string.IsNullOrEmpty(x)
							select x;
							filteredCurrentDirs = source2.ToArray<string>();
						}
						string[] newDirs = filteredCurrentDirs ?? new string[0];
						if (!oldDirs.SequenceEqual(newDirs))
						{
							// Two empty arrays compare equal, so reaching this test with both
							// empty is treated as unexpected and is only logged.
							if (oldDirs.Length != 0 || newDirs.Length != 0)
							{
								this.SourceFile.CodeSense.headerDiscoveryLogger?.Log("Reparsing " + this.SourceFile.FilePath + " due to changes in discovered include directories: [" + string.Join(";", oldDirs) + "] => [" + string.Join(";", newDirs) + "]", Constants.Default);
								this.RequestReparse();
								// Because RequestReparse is asynchronous, the version is recorded
								// immediately so the same parse result cannot trigger a second
								// reparse.
								this.SourceFile.LastParsedVersion = handle.Target.Version;
							}
							else
							{
								this.SourceFile.CodeSense.headerDiscoveryLogger?.Log("Unexpected !SequenceEqual()", Constants.Default);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Any failure in the update is logged and swallowed, leaving the collections as
				// far as they got.
				SourceFile?.CodeSense.headerDiscoveryLogger?.LogException(ex, "while trying to update header discovery state", ProbeOptions.None);
			}
		}

		/// <summary>
		/// Updates the list by position: an entry whose Key equals the record is kept, any other
		/// entry is replaced, and extra entries are removed. An empty ResolvedPath is stored as
		/// null, which is why other members test ResolvedPath == null to find unresolved headers.
		/// </summary>
		private void TranslateMissingFileList(MissingHeaderFileList stateObject, IEnumerable<HeaderDiscoveryState.FileRecord> headerFiles)
		{
			int index = 0;
			ObservableCollection<MissingHeaderFile> files = stateObject.Files;
			foreach (HeaderDiscoveryState.FileRecord headerFile in headerFiles)
			{
				if (index >= files.Count)
				{
					files.Add(new MissingHeaderFile(headerFile.Name, headerFile.ResolvedPath.NullIfEmpty(), this.ResolveInclusionPoint(headerFile), headerFile));
				}
				else if (!headerFile.Equals(files[index].Key))
				{
					files[index] = new MissingHeaderFile(headerFile.Name, headerFile.ResolvedPath.NullIfEmpty(), this.ResolveInclusionPoint(headerFile), headerFile);
				}
				index++;
			}
			while (index < files.Count)
			{
				files.RemoveAt(index);
			}
		}

		/// <summary>
		/// Asks for a tip only when the build settings accessor implements the provider interface.
		/// queryChangesImmediately is true only when the missing list differs from the last one
		/// checked; on the first call it is compared with an empty list.
		/// </summary>
		private void UpdateHighLevelTip()
		{
			this.ProvideCachedSettingsAccessor();
			IHighLevelHeaderDiscoveryTipProvider highLevelHeaderDiscoveryTipProvider = (this._CachedSettingsAccessor != null) ? (this._CachedSettingsAccessor.BuildSettingsAccessor as IHighLevelHeaderDiscoveryTipProvider) : null;
			if (highLevelHeaderDiscoveryTipProvider != null)
			{
				MissingHeaderFile[] missingHeaders = this.MissingHeaders.Files.ToArray<MissingHeaderFile>();
				bool queryChangesImmediately = !missingHeaders.SequenceEqual(this._LastCheckedMissingHeaders.EnsureNotNull<MissingHeaderFile>());
				if (queryChangesImmediately)
				{
					this._LastCheckedMissingHeaders = missingHeaders;
				}
				this.HighLevelTip = highLevelHeaderDiscoveryTipProvider.TryGetHighLevelHeaderDiscoveryTip(missingHeaders, queryChangesImmediately);
			}
		}

		/// <summary>
		/// Creates the locator at most once and subscribes to its events, then passes it the names
		/// of the headers that are still unresolved.
		/// </summary>
		public void UpdateRemoteFileLocator()
		{
			this.ProvideCachedSettingsAccessor();
			if (!this._RemoteFileLocatorCreated)
			{
				this._RemoteFileLocator = this._CachedSettingsAccessor?.BuildSettingsAccessor?.TryCreateRemoteFileLocator();
				if (this._RemoteFileLocator != null)
				{
					this._RemoteFileLocator.PropertyChanged += this._RemoteFileLocator_PropertyChanged;
					this._RemoteFileLocator.BackgroundRepairCompleted += this._RemoteFileLocator_BackgroundRepairCompleted;
				}
				this._RemoteFileLocatorCreated = true;
			}
			IRemoteFileLocator remoteFileLocator = this._RemoteFileLocator;
			if (remoteFileLocator == null)
			{
				return;
			}
			remoteFileLocator.SetMissingHeaderFileList((from h in this.MissingHeaders.Files
			where h.ResolvedPath == null
			select h.Name).ToArray<string>());
		}

		/// <summary>
		/// A repair that asks to reattach queues the reattach on the dispatcher instead of
		/// reparsing; any other completion requests a reparse.
		/// </summary>
		private void _RemoteFileLocator_BackgroundRepairCompleted(object sender, BackgroundRepairCompleteEventArgs e)
		{
			if (e.ReattachToProject)
			{
				this.Service.Services.Dispatcher.InvokeAsync(delegate()
				{
					this.Service.Services.ReattachToProjectIfFound(this.SourceFile.CodeSense.ProjectPath);
					return;
				}, DispatchPriority.Background);
				return;
			}
			this.RequestReparse();
		}

		/// <summary>
		/// Maps locator property changes onto this model's properties. DiscoveryStatus raises
		/// StatusText because that getter prefers the locator's status.
		/// </summary>
		private void _RemoteFileLocator_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			string propertyName = e.PropertyName;
			if (propertyName != null)
			{
				if (propertyName == "DiscoveryStatus")
				{
					this.OnPropertyChanged("StatusText");
					return;
				}
				if (propertyName == "DiscoveredFiles")
				{
					bool hadRemoteItems = this.DiscoveredRemoteItems != null;
					this.DiscoveredRemoteItems = ((this._RemoteFileLocator != null) ? this._RemoteFileLocator.DiscoveredFiles : null);
					// Switches to the remote items view only when items first appear, not on later
					// refreshes.
					if (!hadRemoteItems && this.DiscoveredRemoteItems != null)
					{
						this.ViewMode = HeaderDiscoveryViewMode.RemoteItems;
					}
					return;
				}
				if (propertyName == "RepairStatus")
				{
					this.RepairStatus = ((this._RemoteFileLocator != null) ? this._RemoteFileLocator.RepairStatus : null);
					return;
				}
				if (propertyName == "Hint")
				{
					this.RemoteFileLocatorHint = ((this._RemoteFileLocator != null) ? this._RemoteFileLocator.Hint : null);
				}
			}
		}

		/// <summary>
		/// Counts taken from the current collections; the resolved and unresolved counts use the
		/// null ResolvedPath convention.
		/// </summary>
		public HeaderDiscoveryBarModel.HeaderDiscoveryStateSnapshot GetHeaderDiscoveryStateForTesting()
		{
			return new HeaderDiscoveryBarModel.HeaderDiscoveryStateSnapshot
			{
				DiscoveredDirectoryCount = this.DiscoveredDirectories.Directories.Count<DiscoveredHeaderContainer>(),
				UnresolvedHeaderCount = this.MissingHeaders.Files.Count((MissingHeaderFile h) => h.ResolvedPath == null),
				ResolvedHeaderCount = this.MissingHeaders.Files.Count((MissingHeaderFile h) => h.ResolvedPath != null)
			};
		}

		/// <summary>
		/// A failure is logged and leaves the field null, so the next caller tries again.
		/// </summary>
		private void ProvideCachedSettingsAccessor()
		{
			try
			{
				if (this._CachedSettingsAccessor == null)
				{
					this._CachedSettingsAccessor = this.Service.Services.AccessCodeSenseSettings(this.SourceFile.CodeSense.ProjectPath);
				}
			}
			catch (Exception ex)
			{
				this.SourceFile.CodeSense.headerDiscoveryLogger.LogException(ex, "while trying to create a settings accessor for the project", ProbeOptions.None);
			}
		}

		/// <summary>
		/// Returns null when there is no including file, when no token span comes back, or on any
		/// exception; otherwise it returns the normalized path and the line of the first span.
		/// </summary>
		private MissingHeaderFile.FileInclusionPoint ResolveInclusionPoint(HeaderDiscoveryState.FileRecord record)
		{
			try
			{
				if (string.IsNullOrEmpty(record.IncludingFile))
				{
					return null;
				}
				SourceLine2[] lines = this.SourceFile.CodeSense.GetTokenSpans(record.IncludingFile, new int[]
				{
					record.IncludingLine
				});
				SourceLine2? line = (lines != null) ? lines.Select((SourceLine2 l) => (SourceLine2?)l).FirstOrDefault<SourceLine2?>() : null;
				if (line != null)
				{
					return new MissingHeaderFile.FileInclusionPoint(PathUtil2.Normalize(record.IncludingFile), line.Value.Line);
				}
			}
			catch
			{
			}
			return null;
		}

		/// <summary>
		/// RunInBackground saves and applies Silent mode without cancelling. Other modes cancel the
		/// discovery, and DisableForProject also saves Disabled mode in the project settings.
		/// </summary>
		public void Cancel(HeaderDiscoveryCancelMode mode)
		{
			try
			{
				ProjectCodeSense codeSense = this.SourceFile.CodeSense;
				if (mode == HeaderDiscoveryCancelMode.RunInBackground)
				{
					using (IEditableCodeSenseProjectSettings editableCodeSenseProjectSettings = codeSense.ProjectInfo.Project.GetEditableProjectSettings())
					{
						editableCodeSenseProjectSettings.EditHeaderDiscoverySettings(delegate(HeaderDiscoverySettings s)
						{
							s.Mode = HeaderDiscoveryMode.Silent;
						});
					}
					codeSense.headerDiscoveryMode = HeaderDiscoveryMode.Silent;
				}
				else
				{
					bool disableForProject = mode == HeaderDiscoveryCancelMode.DisableForProject;
					this.SourceFile.CodeSense.CancelHeaderDiscovery(disableForProject);
					if (disableForProject)
					{
						using (IEditableCodeSenseProjectSettings editableCodeSenseProjectSettings2 = codeSense.ProjectInfo.Project.GetEditableProjectSettings())
						{
							editableCodeSenseProjectSettings2.EditHeaderDiscoverySettings(delegate(HeaderDiscoverySettings s)
							{
								s.Mode = HeaderDiscoveryMode.Disabled;
							});
						}
					}
				}
			}
			catch (Exception ex)
			{
				this.Service.ReportException(ex);
			}
		}

		/// <summary>
		/// Ignores either the given file or every header left unresolved by the last update. The
		/// persistent case appends those names to the saved IgnoredHeaders.
		/// </summary>
		public void IgnoreSourceFiles(string fileNameIfIgnoringSpecificFile, bool persistent)
		{
			try
			{
				ProjectCodeSense codeSense = this.SourceFile?.CodeSense;
				if (codeSense != null)
				{
					string[] files;
					if (!string.IsNullOrEmpty(fileNameIfIgnoringSpecificFile))
					{
						string[] array = new string[1];
						files = array;
						array[0] = fileNameIfIgnoringSpecificFile;
					}
					else
					{
						files = this._UnresolvedFileNames;
					}
					codeSense.UpdateIgnoredHeaders(true, files, true);
					if (persistent)
					{
						using (IEditableCodeSenseProjectSettings editableCodeSenseProjectSettings = codeSense.ProjectInfo.Project.GetEditableProjectSettings())
						{
							editableCodeSenseProjectSettings.EditHeaderDiscoverySettings(delegate(HeaderDiscoverySettings s)
							{
								s.IgnoredHeaders = ArrayComparer.ChainSequences<string>(new IEnumerable<string>[]
								{
									s.IgnoredHeaders,
									files
								}).ToArray<string>();
							});
						}
					}
				}
			}
			catch (Exception ex)
			{
				this.Service.ReportException(ex);
			}
		}

		public void ResetCacheAndRetry()
		{
			try
			{
				this.SourceFile?.CodeSense.RetryHeaderDiscovery();
			}
			catch (Exception ex)
			{
				this.Service.ReportException(ex);
			}
		}

		public void AddNewSearchDirectory(string dir, bool recursive)
		{
			try
			{
				this.SourceFile?.CodeSense.AddHeaderDiscoveryDirectory(dir, recursive);
			}
			catch (Exception ex)
			{
				this.Service.ReportException(ex);
			}
		}

		/// <summary>
		/// Same pattern as IgnoreSourceFiles, with false as the first argument and the directory
		/// appended to the saved IgnoredDirs.
		/// </summary>
		public void IgnoreDirectory(string dir, bool persistent)
		{
			try
			{
				ProjectCodeSense codeSense = this.SourceFile.CodeSense;
				if (codeSense != null)
				{
					codeSense.UpdateIgnoredHeaders(false, new string[]
					{
						dir
					}, true);
					if (persistent)
					{
						using (IEditableCodeSenseProjectSettings editableCodeSenseProjectSettings = codeSense.ProjectInfo.Project.GetEditableProjectSettings())
						{
							editableCodeSenseProjectSettings.EditHeaderDiscoverySettings(delegate(HeaderDiscoverySettings s)
							{
								s.IgnoredDirs = ArrayComparer.ChainSequences<string>(new IEnumerable<string>[]
								{
									s.IgnoredDirs,
									new string[]
									{
										dir
									}
								}).ToArray<string>();
							});
						}
					}
				}
			}
			catch (Exception ex)
			{
				this.Service.ReportException(ex);
			}
		}

		/// <summary>
		/// A missing build settings accessor or any exception becomes a single error context
		/// carrying the message, and that error is cached too.
		/// </summary>
		public DiscoveredHeaderDirectoryAddContext[] DirectoryAddContexts
		{
			get
			{
				if (this._CachedDirectoryAddContexts == null)
				{
					try
					{
						this.ProvideCachedSettingsAccessor();
						if (((this._CachedSettingsAccessor != null) ? this._CachedSettingsAccessor.BuildSettingsAccessor : null) == null)
						{
							throw new Exception("Failed to access project settings");
						}
						this._CachedDirectoryAddContexts = this._CachedSettingsAccessor.BuildSettingsAccessor.GetSupportedAddContexts(this.SourceFile.FilePath);
					}
					catch (Exception ex)
					{
						this._CachedDirectoryAddContexts = new DiscoveredHeaderDirectoryAddContext[]
						{
							new DiscoveredHeaderDirectoryAddContext.Error(ex.Message)
						};
					}
				}
				return this._CachedDirectoryAddContexts;
			}
		}

		/// <summary>
		/// Only checked entries are applied: include path entries go to AddIncludeDirectories and
		/// suggestion entries go to ApplyConfigurationChanges.
		/// </summary>
		public void AddSelectedDirectoriesToSettings(DiscoveredHeaderDirectoryAddContext context)
		{
			try
			{
				this.ProvideCachedSettingsAccessor();
				if (this._CachedSettingsAccessor != null)
				{
					IEnumerable<DiscoveredHeaderContainer> directories = this.DiscoveredDirectories.Directories;
					IEnumerable<DiscoveredHeaderContainer> enumerable = ((directories != null) ? from dir in directories
					where dir.IsChecked
					select dir : null).EnsureNotNull<DiscoveredHeaderContainer>();
					IEnumerable<AutoDiscoveredDirectory> includeDirs = from d in enumerable.OfType<DiscoveredIncludePath>()
					select d.Directory;
					IProjectSettingsAccessor cachedSettingsAccessor = this._CachedSettingsAccessor;
					if (cachedSettingsAccessor != null)
					{
						cachedSettingsAccessor.BuildSettingsAccessor?.AddIncludeDirectories(includeDirs, context);
					}
					this._CachedSettingsAccessor.ApplyConfigurationChanges(from d in enumerable.OfType<SuggestedConfigurationChange>()
					select d);
				}
			}
			catch (Exception ex)
			{
				this.Service.ReportException(ex);
			}
		}

		/// <summary>
		/// Passes only the checked remote items, or null when there is no summary or no item array.
		/// </summary>
		public void CommitSuggestions()
		{
			IRemoteFileLocator remoteFileLocator = this._RemoteFileLocator;
			if (remoteFileLocator == null)
			{
				return;
			}
			DiscoveredRemoteFilesSummary discoveredRemoteItems = this.DiscoveredRemoteItems;
			DiscoveredHeaderContainer[] checkedItems;
			if (discoveredRemoteItems == null)
			{
				checkedItems = null;
			}
			else
			{
				DiscoveredHeaderContainer[] discoveredItems = discoveredRemoteItems.DiscoveredItems;
				if (discoveredItems == null)
				{
					checkedItems = null;
				}
				else
				{
					IEnumerable<DiscoveredHeaderContainer> source = from i in discoveredItems
					where i.IsChecked
					select i;
					checkedItems = source.ToArray<DiscoveredHeaderContainer>();
				}
			}
			remoteFileLocator.RepairSelectedItems(checkedItems);
		}

		public IntelliSenseSetupProgressObject RepairStatus
		{
			get
			{
				return this._RepairStatus;
			}
			set
			{
				this._RepairStatus = value;
				this.OnPropertyChanged("RepairStatus");
			}
		}

		public RemoteFileLocatorHint RemoteFileLocatorHint
		{
			get
			{
				return this._RemoteFileLocatorHint;
			}
			set
			{
				this._RemoteFileLocatorHint = value;
				this.OnPropertyChanged("RemoteFileLocatorHint");
			}
		}

		/// <summary>
		/// Moves the HighLevelFixAttempted subscription from the old tip to the new one; assigning
		/// the same instance does nothing.
		/// </summary>
		public IHighLevelHeaderDiscoveryTip HighLevelTip
		{
			get
			{
				return this._HighLevelTip;
			}
			set
			{
				if (this._HighLevelTip == value)
				{
					return;
				}
				IHighLevelHeaderDiscoveryTip highLevelTip = this._HighLevelTip;
				if (highLevelTip != null)
				{
					highLevelTip.HighLevelFixAttempted -= this.Value_HighLevelFixAttempted;
				}
				this._HighLevelTip = value;
				if (value != null)
				{
					value.HighLevelFixAttempted += this.Value_HighLevelFixAttempted;
				}
				this.OnPropertyChanged("HighLevelTip");
			}
		}

		private void Value_HighLevelFixAttempted(object sender, EventArgs e)
		{
			this.RequestReparse();
		}

		/// <summary>
		/// The remote locator's status, when not null, overrides the text set by UpdateIfNeeded.
		/// </summary>
		public string StatusText
		{
			get
			{
				IRemoteFileLocator remoteFileLocator = this._RemoteFileLocator;
				return ((remoteFileLocator != null) ? remoteFileLocator.DiscoveryStatus : null) ?? this._StatusText;
			}
		}

		/// <summary>
		/// Raises a notification only on a real change; the displayed text can still come from the
		/// locator.
		/// </summary>
		private void SetNormalStatusText(string value)
		{
			if (this._StatusText == value)
			{
				return;
			}
			this._StatusText = value;
			this.OnPropertyChanged("StatusText");
		}

		/// <summary>
		/// Also raises AvailableViewModes, because the list of modes depends on whether remote
		/// items exist.
		/// </summary>
		public DiscoveredRemoteFilesSummary DiscoveredRemoteItems
		{
			get
			{
				return this._DiscoveredRemoteItems;
			}
			set
			{
				this._DiscoveredRemoteItems = value;
				this.OnPropertyChanged("DiscoveredRemoteItems");
				this.OnPropertyChanged("AvailableViewModes");
			}
		}

		public HeaderDiscoveryViewMode[] AvailableViewModes
		{
			get
			{
				if (this._DiscoveredRemoteItems == null)
				{
					return new HeaderDiscoveryViewMode[]
					{
						HeaderDiscoveryViewMode.Files,
						HeaderDiscoveryViewMode.Directories
					};
				}
				return new HeaderDiscoveryViewMode[]
				{
					HeaderDiscoveryViewMode.RemoteItems,
					HeaderDiscoveryViewMode.Files,
					HeaderDiscoveryViewMode.Directories
				};
			}
		}

		public bool IsActiveSearchInProgress
		{
			get
			{
				return this._IsActiveSearchInProgress;
			}
			set
			{
				if (this._IsActiveSearchInProgress == value)
				{
					return;
				}
				this._IsActiveSearchInProgress = value;
				this.OnPropertyChanged("IsActiveSearchInProgress");
			}
		}

		public string ReviewButtonText
		{
			get
			{
				return this._ReviewButtonText;
			}
			set
			{
				if (this._ReviewButtonText == value)
				{
					return;
				}
				this._ReviewButtonText = value;
				this.OnPropertyChanged("ReviewButtonText");
			}
		}

		/// <summary>
		/// Raises a notification on every assignment, even when the value does not change.
		/// </summary>
		public HeaderDiscoveryViewMode ViewMode
		{
			get
			{
				return this._ViewMode;
			}
			set
			{
				this._ViewMode = value;
				this.OnPropertyChanged("ViewMode");
			}
		}

		/// <summary>
		/// Starts true so the first fully resolved update switches to the directory view.
		/// </summary>
		private bool _AutoSwitchToDirectoryViewPending = true;

		private HeaderDiscoveryViewMode _ViewMode = HeaderDiscoveryViewMode.Files;

		/// <summary>
		/// Names are compared with the invariant culture, so case matters; a null name hashes to 0.
		/// </summary>
		private class FileRecordComparerByName : IEqualityComparer<HeaderDiscoveryState.FileRecord>
		{
			public bool Equals(HeaderDiscoveryState.FileRecord x, HeaderDiscoveryState.FileRecord y)
			{
				return StringComparer.InvariantCulture.Equals(x.Name, y.Name);
			}

			public int GetHashCode(HeaderDiscoveryState.FileRecord obj)
			{
				if (obj.Name == null)
				{
					return 0;
				}
				return obj.Name.GetHashCode();
			}
		}

		/// <summary>
		/// Plain counts returned by GetHeaderDiscoveryStateForTesting.
		/// </summary>
		public struct HeaderDiscoveryStateSnapshot
		{
			public int ResolvedHeaderCount;
			public int UnresolvedHeaderCount;
			public int DiscoveredDirectoryCount;
		}
	}
}
