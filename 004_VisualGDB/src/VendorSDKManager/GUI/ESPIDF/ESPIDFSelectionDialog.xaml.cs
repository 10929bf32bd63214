/*
 * Lets the user choose an ESP-IDF release tag and check it out. ConfigureWindowAndCreateControl
 * stores the GUI service, starts fetching the repository's remote tags in the background and
 * returns the dialog bound to ModelImpl. Picking a Tag fills in TargetDirectory. CompleteOrThrow
 * then uses the stored service to clone the tag, install its dependencies and report the version.
 */
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;
using MeldeTia.Tasks;
using System;
using System.IO;
using System.Linq;
using System.Windows.Controls;

namespace VendorSDKManager.GUI.ESPIDF
{
	/// <summary>
	/// Lets the user pick an ESP-IDF release, clones it under the checkout root and installs the
	/// tools it needs. The result is the version of the new checkout (null when cancelled).
	/// </summary>
	public partial class ESPIDFSelectionDialog : UserControl
	{
		public const string RepositoryURL = "https://github.com/espressif/esp-idf.git";

		public ModelImpl Model { get; }

		private ESPIDFSelectionDialog(ModelImpl model)
		{
			Model = model;
			InitializeComponent();
		}

		public class ModelImpl : ObservableBase, IModalViewModelWithResult<string>
		{
			private readonly EspIdfLocations _Mgr;
			private readonly string _VersionHint;
			private PortableGUIService _Service;
			private string[] _Tags;
			private string _Tag;
			private string _TargetDirectory;
			private IRunningTask _TagFetchTask;

			/// <summary>
			/// The release whose tag starts with the version hint ("5.1" selects v5.1.x) is selected
			/// once the list is loaded.
			/// </summary>
			public ModelImpl(EspIdfLocations mgr, string versionHint)
			{
				_Mgr = mgr;
				_VersionHint = versionHint;
			}

			public string[] Tags { get => _Tags; private set { _Tags = value; OnPropertyChanged(nameof(Tags)); } }

			public string Tag
			{
				get => _Tag;
				set
				{
					_Tag = value;
					OnPropertyChanged(nameof(Tag));
					// Each non-null tag replaces TargetDirectory, including one the user typed.
					// For example, "v5.1.2" gives CheckoutRoot/v5.1.2/esp-idf. A null tag leaves
					// the directory as it is.
					if (value != null)
						TargetDirectory = Path.Combine(Path.Combine(_Mgr.CheckoutRoot, value), "esp-idf");
				}
			}

			public string TargetDirectory { get => _TargetDirectory; set { _TargetDirectory = value; OnPropertyChanged(nameof(TargetDirectory)); } }

			public IRunningTask TagFetchTask { get => _TagFetchTask; private set { _TagFetchTask = value; OnPropertyChanged(nameof(TagFetchTask)); } }

			public UserControl ConfigureWindowAndCreateControl(PortableGUIService service, ModalContentWindow window, BottomButtonBar bar)
			{
				// Kept for CompleteOrThrow, so this method must run before it.
				_Service = service;
				TagFetchTask = service.Invoker.RunBackgroundTaskWithInvokedCompleter<string[]>(ctx => _Mgr.CreateGitCommand().ListRemoteTags(RepositoryURL), (task, tags, ex) =>
				{
					// On a fetch error the error is reported and Tags and Tag stay unset.
					if (ex != null)
					{
						task.ReportCompletion(new StatusReport(ex));
						return;
					}
					Tags = tags;
					string hint = _VersionHint == null ? null : "v" + EspIdfLocations.NormalizeVersion(_VersionHint);
					// If no tag starts with the hint, or there is no hint, the first listed tag is
					// used. An empty list leaves Tag null.
					Tag = tags.FirstOrDefault(t => hint != null && t.StartsWith(hint)) ?? tags.FirstOrDefault();
					task.ReportCompletion(null);
				}, new StatusReport("Loading ESP-IDF releases...", -1));
				return new ESPIDFSelectionDialog(this);
			}

			public string CompleteOrThrow(ModalDialogButtonClickedEventArgs args)
			{
				if (args.CommonButton != CommonBarButton.OK)
					return null;

				string tag = Tag ?? throw new Exception("Please select an ESP-IDF release");
				string dir = TargetDirectory ?? throw new Exception("Please select a checkout directory");
				// An existing but empty directory is accepted as a clone target.
				if (Directory.Exists(dir) && Directory.EnumerateFileSystemEntries(dir).Any())
					throw new Exception(dir + " already exists");

				var clone = _Mgr.CreateGitCommand().Clone(RepositoryURL, dir, tag, true);
				var stage = new ProgressItem("Cloning ESP-IDF " + tag + "...");
				_Service.CommonDialogs.RunItemizedBackgroundTask(ItemsBuilder.Create("Checking out ESP-IDF", new[] { stage }), ctx =>
				{
					// A failed clone throws here, and ThrowIfFailed passes the failure out of
					// CompleteOrThrow before any dependencies are installed.
					if (!StageRunner.RunProcessingItem(stage, () => clone.Execute(ctx)))
						throw new Exception("Failed to clone ESP-IDF " + tag);
					return true;
				}, 100).ThrowIfFailed();

				_Mgr.InstallMissingDependencies(_Service, dir);
				// If no version is detected, the tag without its leading 'v' is returned, e.g.
				// "v5.1.2" gives "5.1.2".
				return _Mgr.DetectVersion(dir) ?? tag.TrimStart('v');
			}
		}
	}
}
