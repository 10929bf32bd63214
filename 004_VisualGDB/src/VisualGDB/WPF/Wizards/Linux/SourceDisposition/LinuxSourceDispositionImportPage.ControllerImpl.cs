/*
 * Wizard page controller that lets the user choose how Windows reaches a Linux source directory:
 * direct SSH, a shared Linux folder, a Windows folder visible inside WSL, a downloaded copy, or
 * manually paired paths. SetCommonSettings seeds the host and paths and preselects a mode. Each
 * mode property raises OnPropertyChanged, which calls UpdateSharedFolderStatus to recompute the
 * verified local/remote directory pair. CheckInputsAndReturnErrorIfAny judges the page from that
 * pair. CommitPage re-validates strictly or downloads the sources, and ExportCommonSettings turns
 * the chosen mode into a settings record. _SuppressStateVisualization holds back recomputation
 * while several properties change together.
 */
using ManagedLibSSH2.QuickSync;
using ZalmeZa.Commands;
using MeldeTia.Tools;
using Dravidor.GUI.WPF;
using Dravidor.GUI.WPF.Dialogs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB.Wizard;
using VisualGDB.Wizard.Linux;
using VisualGDBProjectHelpers;

namespace VisualGDB.WPF.Wizards.Linux.SourceDisposition
{
	internal partial class LinuxSourceDispositionImportPage
    {
		public class ControllerImpl : LinuxSourceDispositionPageControllerBase
		{
			static RemoteHostServices WslHelper => AppHost.ActionRunner.Remote;
			/// <summary>
			/// Passed unchanged to the SourceTransferAction built in ExportCommonSettings for
			/// download mode.
			/// </summary>
			bool _DeleteDisappearedFiles;
			/// <summary>
			/// Seeds the download-mode defaults: file masks from common settings, and exclusions
			/// switched on with "*.o". None of these property names makes OnPropertyChanged
			/// recompute the mapping, and no host is set yet.
			/// </summary>
			public ControllerImpl(System.Windows.UIElement control, bool deleteDisappearedFiles=false)
				: base(control, "Source code access")
			{
				_DeleteDisappearedFiles = deleteDisappearedFiles;
				UploadedFileMasks = AppHost.ActionRunner.Settings.Common.Files.SourceTransferDefaultFileMasks;
				HasExcludedMasks = true;
				ExcludedMasks = "*.o";
			}

			string _LocalSourceDirectory;
			/// <summary>
			/// Source and destination of the last successful download, so CommitPage can skip a
			/// repeat when neither has changed and the local folder still exists.
			/// </summary>
			CopyOperationResult _LastCopyResult;
			class CopyOperationResult
			{
				public string SourceLinuxDir;
				public string DestinationWindowsDir;
			}

			/// <summary>
			/// Ensures the default mode is picked only once, on the first normal display of the
			/// page.
			/// </summary>
			bool _VisualsInitialized;
			string _LinuxSourceDirectory;
			bool _UseDirectSSHAccess;
			bool _MountLinuxFolder;
			bool _MountWindowsFolder;
			bool _CanMountWindowsFolder;
			bool _UploadSources;
			string _UploadedFileMasks;
			bool _HasExcludedMasks;
			bool _HasSpecificSubdirectories;
			string _SpecificSubdirectories;
			string _ExcludedMasks;
			bool _UseCustomPaths;
			string _ManualLocalPath;

			public override void PreparePage(Dravidor.GUI.Portable.Dialogs.PageActivationMode activationMode)
			{
				base.PreparePage(activationMode);
				// Under WSL no default is picked here, because SetCommonSettings already switches
				// to custom paths. Setting either mode property refreshes the mapping through
				// OnPropertyChanged.
				if(!_VisualsInitialized && activationMode == Dravidor.GUI.Portable.Dialogs.PageActivationMode.PageShownNormally && !UseLinuxSubsystem)
				{
					if(DirectSSHModeSupported)
						UseDirectSSHAccess = true;
					else
						UploadSources = true;
					_VisualsInitialized = true;
					UpdateSharedFolderStatus(FolderValidationMode.ScanDatabaseSilently);
				}
			}

			/// <summary>
			/// Sets the suppression flag so the property setters below do not each recompute the
			/// mapping. The finally block clears it even on failure, but the single recompute at
			/// the end runs only when no exception escapes.
			/// </summary>
			public void SetCommonSettings(RemoteHostSettings host, string vsProjectFileDir, string vsProjectFileBase, string remoteSourceDir, string localSourceDirOverride, bool supportsDirectAccess)
			{
				try
				{
					// A WSL execution context exists only for the LinuxSubsystem transport.
					// Otherwise it is null, and the null-conditional call below leaves
					// ManualLocalPath null.
					var profile = host?.Transport == TransportType.LinuxSubsystem ? new ExecutionContext(host.HostName) : null;
					DirectSSHModeSupported = supportsDirectAccess;
					string newHost = RemoteHostSettings.GetUserFriendlyComputerName(host);
					_SuppressStateVisualization = true;
					_RemoteHost = host;
					_VSProjectDirectory = vsProjectFileDir;
					// An empty or null override falls back to the Visual Studio project directory.
					// That directory becomes the download target in upload mode.
					if (string.IsNullOrEmpty(localSourceDirOverride))
						_LocalSourceDirectory = _VSProjectDirectory;
					else
						_LocalSourceDirectory = localSourceDirOverride;
					_RemoteHost = host;
					OnPropertyChanged("HostName");
					// Requires Control to be a FrameworkElement, whose resources receive the host
					// settings.
					HostSettingsPersister.ApplyToResources((Control as System.Windows.FrameworkElement).Resources, host, null);
					LinuxSourceDirectory = remoteSourceDir;

					string wslDistribution, wslMountPoint, winMountPoint;
					// If the remote directory lies under a Windows folder mounted in WSL, that
					// mode is preselected. Otherwise the share mapping is probed directly, and the
					// Linux-share mode is preselected only if the probe yielded a verified local
					// directory.
					if (WslHelper.MountPointResolver.ExtractWindowsPathOfWSLTarget(host, remoteSourceDir, out wslDistribution, out wslMountPoint, out winMountPoint) != null)
						MountWindowsFolder = CanMountWindowsFolder = true;
					else
					{
						CanMountWindowsFolder = false;
						UpdateFolderMappingForSambaShare(FolderValidationMode.ScanDatabaseSilently, LinuxSourceDirectory);
						if (!string.IsNullOrEmpty(_VerifiedLocalDirectory))
							MountLinuxFolder = true;
					}
					// Defaults the manual local path to the project directory. Under WSL it is
					// replaced by the Windows view of the remote directory after project-directory
					// expansion.
					ManualLocalPath = vsProjectFileDir;
					if (UseLinuxSubsystem)
					{
						UseCustomPaths = true;
						ManualLocalPath = profile?.LinuxToWindowsPath(ExpandUnixStyleProjectDir(remoteSourceDir, vsProjectFileDir));
					}
				}
				finally
				{
					_SuppressStateVisualization = false;
				}
				UpdateSharedFolderStatus(FolderValidationMode.ScanDatabaseSilently);
			}

			/// <summary>
			/// Clears the verified pair, then fills it for the first mode that is set, in this
			/// order: direct SSH, Linux share, Windows mount, download, custom paths. If no mode is
			/// set, the pair stays null. It ends by raising the inputs-valid event so the page
			/// re-checks itself.
			/// </summary>
			void UpdateSharedFolderStatus(FolderValidationMode mode = FolderValidationMode.ScanDatabaseSilently)
			{
				if (_SuppressStateVisualization || _RemoteHost == null)
					return;

				_VerifiedLocalDirectory = _VerifiedRemoteDirectory = null;
				if (UseDirectSSHAccess)
					UpdateFolderMappingForDirectAccess(LinuxSourceDirectory);
				else if (MountLinuxFolder)
					UpdateFolderMappingForSambaShare(mode, LinuxSourceDirectory);
				else if (MountWindowsFolder)
				{
					string wslDistribution, wslMountPoint, winMountPoint;
					string winPath = WslHelper.MountPointResolver.ExtractWindowsPathOfWSLTarget(_RemoteHost, LinuxSourceDirectory, out wslDistribution, out wslMountPoint, out winMountPoint);
					// No WSL mount covers the directory. The mapping is shown as None and, in
					// strict mode, an exception stops the commit.
					if (winPath == null)
					{
						FolderMapping = new FolderMappingVisualizer.MappingLayout(_RemoteHost, null, LinuxSourceDirectory, FolderMappingVisualizer.MappingMode.None);
						_VerifiedLocalDirectory = null;
						if (mode == FolderValidationMode.ValidateAndThrow)
							throw new Exception("Cannot find a mount point containing " + LinuxSourceDirectory);
					}
					else
					{
						_VerifiedLocalDirectory = winPath;
						_VerifiedRemoteDirectory = LinuxSourceDirectory;
						FolderMapping = new FolderMappingVisualizer.MappingLayout(_RemoteHost, wslDistribution, wslMountPoint, winMountPoint, FolderMappingVisualizer.MappingMode.SharedWin);
						// Strict mode also checks that the Windows folder really maps to the WSL
						// target. If the check fails, it clears the pair and shows the collected
						// log instead of throwing.
						if (mode == FolderValidationMode.ValidateAndThrow)
						{
							var collector = new LogCollector();
							string wslPath = LinuxSourceDirectory;
							if (!WslHelper.MountPointResolver.CheckIfWindowsFolderRepresentsWSLTarget(_RemoteHost, winPath, ref wslPath, true, collector.AddLine))
							{
								_VerifiedLocalDirectory = _VerifiedRemoteDirectory = null;
								ShowMappingValidationErrorForm(collector.AllOutput);
							}
						}
					}
				}
				else if (UploadSources)
					UpdateFolderMappingForTransferMode(_LocalSourceDirectory, LinuxSourceDirectory, LinuxSourceDirectory);
				else if (UseCustomPaths)
				{
					// Under WSL, manual paths are always scanned silently, even when strict
					// validation was requested.
					if (UseLinuxSubsystem)
						UpdateFolderMappingForManualMode(FolderValidationMode.ScanDatabaseSilently, ManualLocalPath, LinuxSourceDirectory);
					else
						UpdateFolderMappingForManualMode(mode, ManualLocalPath, LinuxSourceDirectory);
				}
				RaiseInputsValidChangedEvent();
			}

			/// <summary>
			/// Direct SSH needs no verified pair. Every other mode must be chosen and must have
			/// produced both a verified local and a verified remote directory.
			/// </summary>
			public override string CheckInputsAndReturnErrorIfAny()
			{
				if (UseDirectSSHAccess)
					return null;
				if (!MountWindowsFolder && !MountLinuxFolder && !UseCustomPaths && !UploadSources)
					return "Please specify how to access source files";
				if (_VerifiedLocalDirectory == null || _VerifiedRemoteDirectory == null)
					return "Please specify a remote directory that can be accessed from the Windows computer.";
				return null;
			}

			/// <summary>
			/// A handler sets handled to true to replace the built-in directory synchronization.
			/// </summary>
			public delegate void CustomDirectoryCopyHandler(CommandRunner2 target, QuickSyncRequest rq, ref bool handled);

			public event CustomDirectoryCopyHandler DownloadRemoteDirectory;

			/// <summary>
			/// When the wizard completes, non-download modes are validated strictly, and that step
			/// may throw before the base commit runs. Download mode copies the sources after the
			/// base commit.
			/// </summary>
			public override void CommitPage(Dravidor.GUI.Portable.Dialogs.PageCommitMode commitMode)
			{
				if (commitMode == Dravidor.GUI.Portable.Dialogs.PageCommitMode.WizardCompleting && !UploadSources)
					UpdateSharedFolderStatus(FolderValidationMode.ValidateAndThrow);
				base.CommitPage(commitMode);
				if (commitMode == Dravidor.GUI.Portable.Dialogs.PageCommitMode.WizardCompleting && UploadSources)
				{
					// Skips the download when the same remote directory was already copied to the
					// same local directory and that directory still exists.
					if (_LastCopyResult != null && _LastCopyResult.SourceLinuxDir == LinuxSourceDirectory && _LastCopyResult.DestinationWindowsDir == _LocalSourceDirectory && Directory.Exists(_LocalSourceDirectory))
						return;
					using (var target = WslHelper.OpenLinuxConnection(_RemoteHost, ConnectionMode.Command, null))
					{
						Directory.CreateDirectory(_LocalSourceDirectory);
						try
						{
							var rq = new QuickSyncRequest()
							{
								Source = ProfileSource.a,
								Name = _LocalSourceDirectory,
								Path = LinuxSourceDirectory,
								Trigger = QuickSyncOverwriteTrigger.Always,
							};
							if (HasExcludedMasks)
							{
								// For example, "*.o;*.tmp" yields the exclusions "-*.o" and
								// "-*.tmp", followed by IncludeEverything so that all other files
								// are still taken. If no masks remain after the split, Outputs is
								// left unset.
								var exclusions = (ExcludedMasks ?? "").Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries).ToArray();
								if (exclusions.Length > 0)
									rq.Outputs = exclusions.Select(m => FileEntry3.CreateManualExclusion("-" + m, false)).AppendSlow(FileEntry3.IncludeEverything).ToArray();
							}
							if (HasSpecificSubdirectories)
							{
								rq.Inputs = FileEntry3.CreateMasks((SpecificSubdirectories ?? "").Split(new string[] { ";" }, StringSplitOptions.None), false);
							}

							bool handled = false;
							// Subscribers may perform the download themselves. The default
							// synchronization with progress runs only if none of them set handled.
							DownloadRemoteDirectory?.Invoke(target, rq, ref handled);
							if (!handled)
								target.SyncDirectoriesWithProgress(new[] { rq }, null, "Downloading remote sources", null, false);

							// Recorded only after success. The catch shows the error and cancels
							// the commit, so the wizard stays open and the next commit retries the
							// copy.
							_LastCopyResult = new CopyOperationResult() { SourceLinuxDir = LinuxSourceDirectory, DestinationWindowsDir = _LocalSourceDirectory };
						}
						catch (Exception ex)
						{
							Dialogs2.ShowException(ex);
							throw new OperationCanceledException();
						}
					}
				}
			}

			/// <summary>
			/// Copies the verified pair as-is. A local directory that equals the project directory,
			/// ignoring case (for example "C:\Proj" and "c:\proj"), is written as "$(ProjectDir)"
			/// in the transfer and mount records only.
			/// </summary>
			public LinuxSourceDispositionSettings ExportCommonSettings(string vsProjectDir)
			{
				var rs = new LinuxSourceDispositionSettings();
				rs.AlternativeSourceDirectory_Local = _VerifiedLocalDirectory;
				rs.AlternativeBuildDirectoryEncodedWithVars = null;
				rs.UnexpandedRemoteSourceDirectory = _VerifiedRemoteDirectory;

				string localDir = _VerifiedLocalDirectory;
				string projectDir = vsProjectDir;

				if (string.Compare(localDir, projectDir, true) == 0)
					localDir = "$(ProjectDir)";

				// In direct SSH mode the pair is null, so the remote directory is taken from
				// LinuxSourceDirectory.
				if (UseDirectSSHAccess)
					rs.RemoteDirectoryForDirectAccess = rs.UnexpandedRemoteSourceDirectory = LinuxSourceDirectory;
				else if (UploadSources)
				{
					rs.SourcesDownloadedFromRemoteMachine = true;
					var sta = new SourceTransferAction();
					// Empty entries are dropped, so "*.c;;*.h" gives two masks.
					sta.FileMasks = (UploadedFileMasks ?? "").Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries).ToList();
					sta.IncludeSubdirectories = true;
					sta.LocalDirectory = localDir;
					sta.RemoteDirectory = LinuxSourceDirectory;
					sta.TransferNewFilesOnly = true;
					sta.RemoteHost = _RemoteHost;
					sta.DeleteDisappearedFiles = _DeleteDisappearedFiles;
					rs.SourceTransferRecord = sta;
				}
				else
				{
					// A Windows mount maps to SharedWindowsDirectory and a Linux share to
					// SharedUnixDirectory. Anything else, that is custom paths, is recorded as
					// UserProvidedMount.
					rs.MountRecord = new MountedDirectoryEntry() { LocalDirectory = localDir, RemoteDirectory = _VerifiedRemoteDirectory, Mode = MountWindowsFolder ? MountMode.SharedWindowsDirectory : MountLinuxFolder ? MountMode.SharedUnixDirectory : MountMode.UserProvidedMount, RemoteHost = _RemoteHost };
				}

				return rs;
			}

			/// <summary>
			/// Opens the mount setup dialog and, when a remote directory is already verified,
			/// preselects its Windows mapping once the dialog is shown. Afterwards the mapping is
			/// re-scanned.
			/// </summary>
			internal void SetupWindowsShare(WizardMountSetupControl.SetupEventArgs e)
			{
				var frm = new MountSetupDialog();
				if (!string.IsNullOrEmpty(_VerifiedRemoteDirectory))
					frm.Shown += (s, e2) => frm.SelectWindowsMapping(_VerifiedRemoteDirectory, _RemoteHost);
				frm.PromptAndShowAsNeeded();
				UpdateSharedFolderStatus(FolderValidationMode.ScanDatabaseSilently);
			}

			internal void SetupLinuxShare(WizardMountSetupControl.SetupEventArgs e)
			{
				MountSetupDialog frm;
				// When the target directory is valid, the dialog opens with the Linux mapping
				// preselected. Otherwise the mapping is refreshed only if the helper reports the
				// WSL target directory exists.
				if (e.TargetDirectoryIsValid)
				{
					frm = new MountSetupDialog();
					frm.Shown += (s, e2) => frm.SelectLinuxMapping(_RemoteHost, LinuxSourceDirectory);
					frm.PromptAndShowAsNeeded();
					UpdateSharedFolderStatus(FolderValidationMode.ScanDatabaseSilently);
					return;
				}
				else if (WslHelper.MountPointResolver.EnsureWSLTargetDirectoryExists(LinuxSourceDirectory, _RemoteHost))
					UpdateSharedFolderStatus(FolderValidationMode.ScanDatabaseSilently);
			}

			protected override void OnPropertyChanged(string name)
			{
				base.OnPropertyChanged(name);
				// Only mode switches and ManualLocalPath trigger a recompute. Editing
				// LinuxSourceDirectory alone leaves the verified pair as it was.
				if (name == nameof(ManualLocalPath) || name == nameof(UploadSources) || name == nameof(UseDirectSSHAccess) || name == nameof(MountWindowsFolder) || name == nameof(MountLinuxFolder) || name == nameof(UseCustomPaths))
					UpdateSharedFolderStatus(FolderValidationMode.ScanDatabaseSilently);
			}

			/// <summary>
			/// Each setter raises a change notification on every assignment, even when the value is
			/// unchanged.
			/// </summary>
			public string LinuxSourceDirectory { get => _LinuxSourceDirectory; set { _LinuxSourceDirectory = value; OnPropertyChanged(nameof(LinuxSourceDirectory)); } }
			public bool UseDirectSSHAccess { get => _UseDirectSSHAccess; set { _UseDirectSSHAccess = value; OnPropertyChanged(nameof(UseDirectSSHAccess)); } }
			public bool MountLinuxFolder { get => _MountLinuxFolder; set { _MountLinuxFolder = value; OnPropertyChanged(nameof(MountLinuxFolder)); } }
			public bool MountWindowsFolder { get => _MountWindowsFolder; set { _MountWindowsFolder = value; OnPropertyChanged(nameof(MountWindowsFolder)); } }
			public bool CanMountWindowsFolder { get => _CanMountWindowsFolder; set { _CanMountWindowsFolder = value; OnPropertyChanged(nameof(CanMountWindowsFolder)); } }
			public bool UploadSources { get => _UploadSources; set { _UploadSources = value; OnPropertyChanged(nameof(UploadSources)); } }
			public string UploadedFileMasks { get => _UploadedFileMasks; set { _UploadedFileMasks = value; OnPropertyChanged(nameof(UploadedFileMasks)); } }
			public bool HasExcludedMasks { get => _HasExcludedMasks; set { _HasExcludedMasks = value; OnPropertyChanged(nameof(HasExcludedMasks)); } }
			public bool HasSpecificSubdirectories { get=>_HasSpecificSubdirectories; set { _HasSpecificSubdirectories = value; OnPropertyChanged(nameof(HasSpecificSubdirectories)); } }
			public string SpecificSubdirectories { get => _SpecificSubdirectories; set { _SpecificSubdirectories = value; OnPropertyChanged(nameof(SpecificSubdirectories)); } }
			public string ExcludedMasks { get => _ExcludedMasks; set { _ExcludedMasks = value; OnPropertyChanged(nameof(ExcludedMasks)); } }
			public bool UseCustomPaths { get => _UseCustomPaths; set { _UseCustomPaths = value; OnPropertyChanged(nameof(UseCustomPaths)); } }
			public string ManualLocalPath { get => _ManualLocalPath; set { _ManualLocalPath = value; OnPropertyChanged(nameof(ManualLocalPath)); } }

			/// <summary>
			/// Shows a picker rooted at the remote source directory. On OK it replaces dirs with
			/// the selection and returns true. On cancel dirs is left untouched and false is
			/// returned.
			/// </summary>
			public bool EditSubdirectoryList(ref string[] dirs)
			{
				var wnd = new VisualGDB.Common_GUI.WPF.SubdirectoryPickerWindow(new VisualGDB.Common_GUI.WPF.SubdirectoryPickerWindow.DirectoryPickerWindowSettings()
				{ 
					Prompt = "Please select the directories to transfer.",
					ShowFileNodes = true,
					InitialValues = dirs,
					RootFolder = _LinuxSourceDirectory,
					RemoteHost = _RemoteHost
				});
				if (wnd.ShowDialog().GetValueOrDefault())
				{
					dirs = wnd.Controller.SelectedDirectories;
					return true;
				}
				return false;
			}
		}
	}
}
