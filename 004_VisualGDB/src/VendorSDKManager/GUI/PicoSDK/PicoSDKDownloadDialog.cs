/*
 * Shows a list of pico-sdk tags fetched from GitHub, lets the user filter them and pick one with a
 * destination directory, then clones that tag and installs its packages.
 * ConfigureWindowAndCreateControl stores the GUI service, starts the background tag fetch and
 * builds the control. The fetch's completer hands the tags to FilteredTagCollection, which applies
 * the version hint and the filter. Choosing a tag resets DestinationDir and the bundle warning. On
 * OK, CompleteOrThrow validates the input and runs deletion, cloning and package installation as
 * progress stages of one background task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using MeldeTia;
using MeldeTia.Tasks;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;
using VendorSDKManager.Backend;
using VendorSDKManager.Backend.PicoSDK;
using ZalmeZa.REST;

namespace VendorSDKManager.GUI.PicoSDK
{
	public partial class PicoSDKDownloadDialog : UserControl
	{
		private readonly PortableGUIService _Service;

		/// <summary>
		/// Private, so the control is only built through ConfigureWindowAndCreateControl; Model is
		/// set before InitializeComponent, so it already exists when the markup loads.
		/// </summary>
		private PicoSDKDownloadDialog(PortableGUIService service, ModelImpl model)
		{
			Model = model;
			_Service = service;
			InitializeComponent();
		}

		const string RepoName = "raspberrypi/pico-sdk";

		public ModelImpl Model { get; }

		public class ModelImpl : ObservableBase, IModalViewModelWithResult<string>
		{
			private readonly ToolchainBase _Mgr;
			private readonly string _ToolchainOverride;
			private readonly string _VersionHint;
			/// <summary>
			/// Stays null until ConfigureWindowAndCreateControl runs, and both CompleteOrThrow and
			/// RefetchTags use it.
			/// </summary>
			private PortableGUIService _Service;
			private string _DestinationDir;
			private IRunningTask _TagFetchTask;

			public ModelImpl(ToolchainBase mgr, string toolchainOverride, string versionHint = null)
			{
				_Mgr = mgr;
				_ToolchainOverride = toolchainOverride;
				_VersionHint = versionHint;
				SDKCollection = new FilteredTagCollection(this);
			}

			public string DestinationDir
			{
				get => _DestinationDir;
				set
				{
					_DestinationDir = value;
					OnPropertyChanged(nameof(DestinationDir));
				}
			}

			public FilteredTagCollection SDKCollection { get; }

			/// <summary>
			/// Returns null for any button other than OK. Bad input throws an exception carrying a
			/// user-facing message, and declining the deletion throws OperationCanceledException.
			/// DestinationDir is returned only when the background task reports true.
			/// </summary>
			public string CompleteOrThrow(ModalDialogButtonClickedEventArgs args)
			{
				if (args.CommonButton != CommonBarButton.OK)
					return null;

				if (string.IsNullOrEmpty(DestinationDir))
					throw new Exception("Please specify the destination directory");

				// The user is asked about deleting here, on the calling side, before the
				// background task starts.
				bool deleteDir = false;
				if (Cleaner.DirectoryHasEntries(DestinationDir))
				{
					if (_Service.MessageBoxes.Ask(DestinationDir + " already exists and is not empty. Do you want to delete it and re-download the SDK from scratch?", CommonMessageBoxImageType.Question))
						deleteDir = true;
					else
						throw new OperationCanceledException();
				}

				var tag = SDKCollection.SelectedTag.Tag;
				if (tag == null)
					throw new Exception("Please select a valid SDK");

				Directory.CreateDirectory(DestinationDir);

				GitCommand.GitCloneCommand gitCmd = null;
				var placeholder = new ProgressItem("Installing dependencies...");
				var deletionStage = new ProgressItem("Deleting " + DestinationDir + "...");
				var gitStage = new ProgressItem("Cloning repository...");

				// Stages run in this order: the deletion stage (only when confirmed), the clone,
				// then the placeholder, which InstallDependencies fills with per-asset sub-stages.
				List<ProgressItem> sequencers = new List<ProgressItem>();
				if (deleteDir)
					sequencers.Add(deletionStage);

				GitCommand git = _Mgr.ResolveGitCommand(true);
				// NullIfEquals turns the tag "master" into null, so the clone gets no explicit tag
				// for it; any other tag is passed as is.
				gitCmd = git.Clone(GitHubClient.MakeRepositoryURL(RepoName), DestinationDir, DataExtensions.NullIfEquals(tag, "master"), true);
				sequencers.Add(gitStage);
				sequencers.Add(placeholder);

				var task = ItemsBuilder.Create("Installing PicoSDK", sequencers);
				return _Service.CommonDialogs.RunItemizedBackgroundTask<bool>(task,
					ctx =>
					{
						if (deleteDir)
						{
							// A failed move to the trash is treated as a cancellation, not as an
							// error.
							if (!deletionStage.DoOrThrow(() => Cleaner.DeleteToTrash(DestinationDir, null, false)))
								throw new OperationCanceledException();
						}

						if (!gitStage.DoOrThrow(() => gitCmd.Execute(ctx)))
							throw new Exception("Failed to clone " + tag);

						InstallDependencies(DestinationDir, ctx, placeholder);
						return true;
					}, 100).Value == true ? DestinationDir : null;
			}

			/// <summary>
			/// Retries GetSdkPackages for as long as the user answers Retry to each WebException.
			/// Cancel rethrows the original exception and ends the task. The message box is shown
			/// through the Invoker because this code runs on the background task.
			/// </summary>
			private void InstallDependencies(string sdkDir, ProgressContext ctx, ProgressItem placeholder)
			{
				BuildToolItem[] packages;
				while (true)
				{
					try
					{
						packages = _Mgr.GetSdkPackages(sdkDir, false, _ToolchainOverride);
					}
					catch (WebException ex)
					{
						if (_Service.Invoker.Invoke(() => _Service.MessageBoxes.Show(new AdvancedMessageBoxRequest(ex.Message, CommonMessageBoxButtons.RetryCancel, CommonMessageBoxImageType.Error, null), null)) == CommonDialogResult.Cancel)
							throw;
						continue;
					}
					break;
				}

				// Keeps only packages not yet installed and takes the asset of each one's first
				// install entry. For example, with 3 packages of which 1 is installed, 2 assets
				// result.
				var assets = PackageHelpers.FilterNotInstalled(packages).ArraySelect(p => p.Installs[0].GetAsset());
				// All sub-stages are attached under the placeholder before any installer runs, so
				// the progress list is complete from the start.
				ctx.TaskInstance.AddSubTasks(placeholder, assets.SelectMany(j => j.ProgressItems).ToArray());
				foreach (var asset in assets)
				{
					// A failed installer does not stop the loop; it sets an error status and the
					// remaining assets still install.
					if (!asset.Installer(ctx))
						ctx.TaskInstance.SetStatus(new StatusReport(StatusReportType.Error, "Could not install all packages", null));
				}
			}

			public IRunningTask TagFetchTask
			{
				get { return _TagFetchTask; }
				private set
				{
					_TagFetchTask = value;
					OnPropertyChanged(nameof(TagFetchTask));
				}
			}

			public UserControl ConfigureWindowAndCreateControl(PortableGUIService service, ModalContentWindow window, BottomButtonBar bar)
			{
				_Service = service;

				RefetchTags();

				return new PicoSDKDownloadDialog(service, this);
			}

			/// <summary>
			/// Each fetched tag is marked HasBundle when the version bundles contain it as a key.
			/// The completer passes the result to SetTags, which also accepts null.
			/// </summary>
			private void RefetchTags()
			{
				GitHubClient client = new GitHubClient(_Mgr.Context.Downloader.GetClient, null);
				TagFetchTask = _Service.Invoker.RunBackgroundTaskWithInvokedCompleter<PicoSDKTag[]>(ctx =>
				{
					var bundles = _Mgr.GetVersionBundles();
					return client.GetAvailableTags(RepoName).ArraySelect(t => new PicoSDKTag(t, bundles.ContainsKey(TrimTag(t))));
				}, (t, r, ex) =>
				{
					SDKCollection.SetTags(r, _VersionHint);
					t.ReportCompletion(null);
				}, new StatusReport("Loading tags...", -1));
			}

            /// <summary>
            /// Returns the tag unchanged, so the bundle lookup and the subdirectory both use the
            /// full tag name.
            /// </summary>
            private string TrimTag(string tag)
            {
                return tag;
            }

			/// <summary>
			/// With a base directory of C:\T and tag "1.5.1", DestinationDir becomes
			/// C:\T\sdk\1.5.1. A null tag leaves DestinationDir as it is.
			/// </summary>
			private void UpdateDefaultDirectory()
			{
				var tag = SDKCollection.SelectedTag.Tag;
				if (tag != null)
					DestinationDir = Path.Combine(Path.Combine(_Mgr.BaseDirectory, "sdk"), TagToSubdir(TrimTag(tag)));
			}

			/// <summary>
			/// "release/1.0" gives "1.0"; a tag without '/' is returned whole.
			/// </summary>
			private string TagToSubdir(string tag)
			{
				if (tag == null)
					return tag;

				var idx = tag.LastIndexOf('/');
				return (idx < 0) ? tag : tag.Substring(idx + 1);
			}

			/// <summary>
			/// The default value has a null Tag, which the code treats as no selection.
			/// </summary>
			public struct PicoSDKTag
			{
				public bool HasBundle { get; }
				public readonly string Tag;

				public PicoSDKTag(string tag, bool hasBundle)
				{
					Tag = tag;
					HasBundle = hasBundle;
				}

				public override string ToString()
				{
					return Tag;
				}
			}

			public class FilteredTagCollection : ObservableBase
			{
				private readonly ModelImpl _Model;
				private PicoSDKTag[] _Tags;
				private string _Filter;
				private PicoSDKTag[] _FilteredTags;
				private PicoSDKTag _SelectedTag;
				private string _CheckoutWarning;
				private bool _ShowAllTags;

				public PicoSDKTag[] Tags => _Tags;

				public string Filter
				{
					get => _Filter;
					set
					{
						_Filter = value;
						OnPropertyChanged(nameof(Filter));
						ApplyFilter();
					}
				}

                public PicoSDKTag[] FilteredTags
				{
					get => _FilteredTags;
					private set
					{
						_FilteredTags = value;
						OnPropertyChanged(nameof(FilteredTags));
					}
				}

				public PicoSDKTag SelectedTag
				{
					get => _SelectedTag;

					// Every selection overwrites DestinationDir with the default path, replacing
					// any directory the user typed.
					set
					{
						_SelectedTag = value;
						OnPropertyChanged(nameof(SelectedTag));
						_Model?.UpdateDefaultDirectory();
						if (value.Tag != null && !value.HasBundle)
							CheckoutWarning = "The selected tag does not explicitly reference build tools. You may need to configure them manually.";
						else
							CheckoutWarning = null;
					}
				}

				public string CheckoutWarning
				{
					get { return _CheckoutWarning; }
					private set
					{
						_CheckoutWarning = value;
						OnPropertyChanged(nameof(CheckoutWarning));
					}
				}

				public FilteredTagCollection(ModelImpl model)
				{
					_Model = model;
				}

				/// <summary>
				/// Selects the first tag that contains the hint, ignoring case (e.g. hint "1.5"
				/// matches "1.5.1"), and clears the filter. That tag is selected even when
				/// ShowAllTags hides it from FilteredTags.
				/// </summary>
				public void SetTags(PicoSDKTag[] tags, string versionHint = null)
				{
					_Tags = tags ?? new PicoSDKTag[0];
					if (versionHint != null)
					{
                        var preferedTag = _Tags.FirstOrDefault(t => t.Tag.IndexOf(versionHint, StringComparison.OrdinalIgnoreCase) >= 0);
						if (preferedTag.Tag != null)
						{
							Filter = null;
							SelectedTag = preferedTag;
						}
					}

					ApplyFilter();
				}

				private void ApplyFilter()
				{
					// A null or empty filter matches every tag, since IndexOf("") is 0. Tags
					// without a bundle are dropped unless ShowAllTags is set. Before SetTags runs,
					// FilteredTags stays null.
					FilteredTags = _Tags?.ArrayWhere(t => (t.Tag.IndexOf(_Filter ?? "", StringComparison.OrdinalIgnoreCase) != -1) && (_ShowAllTags || t.HasBundle));
				}

				public bool ShowAllTags
				{
					get => _ShowAllTags;
					set
					{
						_ShowAllTags = value;
						OnPropertyChanged(nameof(ShowAllTags));
						ApplyFilter();
					}
				}
			}
		}
	}
}
