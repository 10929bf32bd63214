/*
 * Lists nRF Connect SDKs through the nrfutil command-line tool and installs the one the user
 * picks. ConfigureWindowAndCreateControl stores the GUI service and starts LoadSDKList in the
 * background. LoadSDKList downloads and extracts nrfutil when it is missing and installs its
 * sdk-manager command when that is missing. It then parses the JSON from a search run into
 * NRFUtilSDKList and wraps each entry in an SDKWrapper. Setting SDKs or SDKFilter recomputes
 * FilteredSDKs. On OK, CompleteOrThrow runs the install as a background task and turns its JSON
 * output into progress updates; it relies on the service stored earlier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using MeldeTia.Tools;
using System.Threading;
using ZalmeZa.FileFormats;
using ZalmeZa.Documents;
using ZalmeZa.Commands;

using Dravidor.GUI.Portable.Dialogs;
using System.Windows;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Services;
using MeldeTia.Tasks;
using System.Windows.Controls;

namespace VendorSDKManager.GUI.NRFConnect
{
	/// <summary>
	/// Interaction logic for NRFConnectDownloadDialog.xaml
	/// </summary>
	public partial class NRFConnectDownloadDialog : UserControl
	{
		public ModelImpl Model { get; }
		private readonly PortableGUIService _Service;

		private NRFConnectDownloadDialog(PortableGUIService service, ModelImpl model)
		{
			Model = model;
			_Service = service;
			InitializeComponent();
		}

		/// <summary>
		/// Its shape follows the JSON that the search command prints with --json, which is
		/// deserialized into it as a whole document.
		/// </summary>
		public struct NRFUtilSDKList
		{
			public struct SdkStatus
			{
				public string local;
				public string remote;

				public override string ToString()
				{
					return $"local: {local}, remote: {remote}";
				}
			}

			public struct Toolchain
			{
				public SdkStatus status;
				public string version;

				public override string ToString()
				{
					return $"status: {status}, version: {version}";
				}
			}

			public struct Entries
			{
				public SdkStatus sdkStatus;
				public string sdkType;
				public string sdkVersion;
				public string[] tags;
				public Toolchain[] toolchains;

				public override string ToString()
				{
					return $"sdkStatus: {sdkStatus}, sdkType: {sdkType}, sdkVersion: {sdkVersion}, tags: {tags?.Length ?? 0} items, toolchains: {toolchains?.Length ?? 0} items";
				}
			}

			public struct Data
			{
				public string[] alerts;
				public Entries[] entries;

				public override string ToString()
				{
					return $"alerts: {alerts?.Length ?? 0} items, entries: {entries?.Length ?? 0} items";
				}
			}

			public string type;
			public Data data;

			public override string ToString()
			{
				return $"type: {type}, data: {data}";
			}
		}

        public class ModelImpl : ObservableBase, IModalViewModelWithResult<string>
        {
			public IRunningTask FetchTask { get; private set; }

			private readonly NrfConnectManager _Mgr;
			private readonly string _VersionHint;

			private PortableGUIService _Service;

			private SDKWrapper _SelectedSDK;

			public SDKWrapper SelectedSDK
			{
				get { return _SelectedSDK; }
				set
				{
					_SelectedSDK = value;
					OnPropertyChanged(nameof(SelectedSDK));
				}
			}

			private SDKWrapper[] _SDKs;

			public SDKWrapper[] SDKs
			{
				get { return _SDKs; }
				set
				{
					_SDKs = value;
					OnPropertyChanged(nameof(SDKs));
					// Re-filtering here keeps FilteredSDKs in step when the background load
					// assigns the list.
					ApplyFilter();
				}
			}

			private string _SDKFilter;

			public string SDKFilter
			{
				get { return _SDKFilter; }
				set
				{
					_SDKFilter = value;
					OnPropertyChanged(nameof(SDKFilter));
					ApplyFilter();
				}
			}

			private void ApplyFilter()
			{
				// When SDKs is null, FilteredSDKs is null too. Unstable entries are always hidden,
				// whatever the filter. SelectedSDK is not cleared when it drops out of the
				// filtered list.
				FilteredSDKs = SDKs?.Where(s => !s.IsUnstable && s.MatchesFilter(_SDKFilter)).ToArray();
			}

			private SDKWrapper[] _FilteredSDKs;

			public SDKWrapper[] FilteredSDKs
			{
				get { return _FilteredSDKs; }
				private set
				{
					_FilteredSDKs = value;
					OnPropertyChanged(nameof(FilteredSDKs));
				}
			}

			public ModelImpl(NrfConnectManager mgr, string versionHint = null)
			{
				_Mgr = mgr;
				_VersionHint = versionHint;
			}


			public string CompleteOrThrow(ModalDialogButtonClickedEventArgs args)
			{
				string targetDir = Environment.ExpandEnvironmentVariables(_Mgr.Rules.Value.NRFUtilTargetDir);
				string nrfutil = Path.Combine(targetDir, "bin/nrfutil.exe");

				// Any button other than OK returns null with no error, even though the paths above
				// have already been computed.
				if (args.CommonButton != CommonBarButton.OK)
					return null;

				SDKWrapper sdk = SelectedSDK ?? throw new System.Exception("Please select an SDK to install");

				List<ProgressItem> _Stages = new List<ProgressItem>();
				ProgressItem stage = new ProgressItem("Installing NRFConnect SDK...");
				_Stages.Add(stage);
				ItemsBuilder task = ItemsBuilder.Create("Installing NRFConnect SDK", _Stages);

				// The whole install is a single progress stage. A failure inside it shows up as an
				// unsuccessful fetchResult and makes the method return null.
				var fetchResult = _Service.CommonDialogs.RunItemizedBackgroundTask<bool>(task, (ProgressContext ctx) =>
				{
					var target = new ExtractorDirectory();
					stage.DoOrThrow(() =>
					{
						// Holds the last description seen, so output lines without a description
						// keep showing the previous text.
						string lastText = null;
						var shell = new LaunchSpec($"\"{nrfutil}\" sdk-manager install \"{sdk.SDKVersion}\" --type \"{sdk.SDKType}\" --json", new DocumentPath(".", null, null), null);
						ExtractorRunner.RunWhileHandlingNotifications(target, shell, ctx, s =>
						{
							try
							{
								// Each output line is parsed as JSON. For example,
								// data.progress.progressPercentage 42 gives a progress of 0.42; a
								// line with no percentage gives null. Lines that fail to parse or
								// are not objects fall through to an update with no percentage.
								if (JsonReader.ParseDocument(s) is JSONObject.Dictionary json)
								{
									JSONObject.Dictionary progress = json.TryLookupByPath("data.progress") as JSONObject.Dictionary;
									JSONObject.Int percent = progress?.TryLookupValue("progressPercentage") as JSONObject.Int;
									string text = (progress?.TryLookupValue("description") as JSONObject.String)?.Value ?? lastText;
									lastText = text;

									double? pctNumber = percent?.Value / 100.0;
									return new ProgressUpdate { Progress = pctNumber, Text = lastText };
								}
							}
							catch { }

							return ProgressUpdate.FromPercentage(null);
						}, false, null);
					});

					return true;
				}, 100);

				if (!fetchResult.IsSuccess)
					return null;

				return sdk.SDKVersion;
			}

			public UserControl ConfigureWindowAndCreateControl(PortableGUIService service, ModalContentWindow window, BottomButtonBar bar)
			{
				_Service = service;
				// The list loads asynchronously under an indeterminate status (-1), and FetchTask
				// is exposed so the view can follow it.
				FetchTask = service.Invoker.RunAsync(LoadSDKList, new StatusReport("Loading...", -1));
				return new NRFConnectDownloadDialog(service, this);
			}

			private void LoadSDKList(BuildOptions context)
			{
				string target = Environment.ExpandEnvironmentVariables(_Mgr.Rules.Value.NRFUtilTargetDir);
				string nrfutil = Path.Combine(target, "bin/nrfutil.exe");

				// Bootstrapping happens only when nrfutil.exe is absent; an executable that
				// already exists is used as it is.
				if (!File.Exists(nrfutil))
				{
					context.ReportStatus(new StatusReport("Downloading NRFUtil...", -1));

					WebClient wc = _Mgr.Services.Downloader.GetClient();

					// The package URL returns a JSON index, and the tarball URL for Windows x86_64
					// is looked up under nrfutil_core_tarball_urls.
					JSONObject json = JsonReader.ParseDocument(wc.DownloadString(_Mgr.Rules.Value.NRFUtilPackageURL));

					string downloadURL = (((json as JSONObject.Dictionary)
						?.TryLookupByPath("nrfutil_core_tarball_urls.x86_64-pc-windows-msvc") as JSONObject.String)?.Value);
					if (downloadURL == null)
						throw new Exception("Failed to download NRFUtil. Please try installing it manually.");

					byte[] data = DownloadURL(downloadURL, context, wc);
					if (data == null)
						throw new Exception("Failed to download NRFUtil");

					context.ReportStatus(new StatusReport("Extracting NRFUtil...", -1));

					// Every archive path loses its first two directory levels, so that
					// bin/nrfutil.exe ends up directly under the target directory where the code
					// above looks for it.
					var context1 = new ExtractionContext(target, StripFirstTwoComponents, null, null);
					using (var ms = new MemoryStream(data))
						StreamWrappers.ExtractTarGz(ms, context1);
				}

				// Whether the sdk-manager command is installed is judged only by whether its
				// executable exists beside nrfutil.
				bool nrfutilSdkManagerInstalled = File.Exists(Path.Combine(target, "bin/nrfutil-sdk-manager.exe"));
				if (!nrfutilSdkManagerInstalled)
				{
					context.ReportStatus(new StatusReport("Installing SDK manager...", -1));

					ExtractorDirectory mgr = new ExtractorDirectory();

					LaunchSpec shell = new LaunchSpec($"\"{nrfutil}\" install sdk-manager", new DocumentPath(".", null, null), null);
					RunningProcess tok = mgr.Start(shell, ProcessOptions.CaptureOutput);
					tok.WaitForFinish();
					tok.Join(-1);

					// A nonzero exit code aborts the load with an error before any SDK search is
					// attempted.
					if (tok.ExitCode != 0)
						throw new Exception("NRFUtil failed to install sdk-manager");
				}

				context.ReportStatus(new StatusReport("Querying SDK list from NRFUtil...", -1));

				ExtractorDirectory mgr2 = new ExtractorDirectory();

				LaunchSpec shell2 = new LaunchSpec($"\"{nrfutil}\" sdk-manager search --all-types --json", new DocumentPath(".", null, null), null);
				RunningProcess tok2 = mgr2.Start(shell2, ProcessOptions.CaptureOutput);

				List<string> lines = new List<string>();
				// Only lines reported with SwitchState.On are kept; they are joined with newlines
				// below and parsed as one JSON document.
				ExtractorRunner.ObserveOutputLinesWhileHandlingNotifications(tok2, (s, l) => {
					if (s == SwitchState.On) 
						lines.Add(l); 
				});

				tok2.WaitForFinish();
				tok2.Join(-1);

				if (tok2.ExitCode != 0)
					throw new Exception($"NRFUtil exited with code {tok2.ExitCode}");

				NRFUtilSDKList sdks = JsonSerialization.Deserialize<NRFUtilSDKList>(JsonReader.ParseDocument(string.Join("\n", lines.ToArray())), false);
				// The assignment goes through the SDKs setter, which also raises the change
				// notification and recomputes FilteredSDKs.
				SDKs = sdks.data.entries.EnsureNotNull().ArraySelect(e => new SDKWrapper(this, e));

				if (_VersionHint != null)
				{
					string ver = _VersionHint;
					// A hint without a slash gets the nrf/ prefix; for example, "v2.5.0" becomes
					// "nrf/v2.5.0" and is matched against "type/version". If nothing matches, the
					// selection stays null.
					if (ver.IndexOf('/') == -1)
						ver = "nrf/" + ver; // Hack for backwards compatibility

					SelectedSDK = SDKs?.FirstOrDefault(s => s.MatchesSDKVersion(ver));
				}
			}

			/// <summary>
			/// Called for each archive entry during extraction; it strips one leading component
			/// twice.
			/// </summary>
			public static void StripFirstTwoComponents(string basePath, ref string relativePath)
			{
				StreamWrappers.StripFirstComponent(basePath, ref relativePath);
				StreamWrappers.StripFirstComponent(basePath, ref relativePath);
			}

			/// <summary>
			/// Blocks the calling background thread while WebClient downloads asynchronously,
			/// checking for cancellation every 500 ms. On cancellation it cancels the download and
			/// throws OperationCanceledException. A download error is rethrown wrapped in
			/// TargetInvocationException. The handlers are attached to the client that is passed
			/// in.
			/// </summary>
			private static byte[] DownloadURL(string url, BuildOptions context, WebClient client)
			{
				byte[] result = null;
				Exception error = null;
				ManualResetEvent done = new ManualResetEvent(false);
				client.DownloadProgressChanged += (sender, e) =>
				{
					context.ReportStatus(new StatusReport("Downloading NRFUtil...", e.ProgressPercentage / 100.0));
				};

				client.DownloadDataCompleted += (s, e) =>
				{
					if (e.Error != null)
						error = e.Error;
					else
						result = e.Result;
					done.Set();
				};

				client.DownloadDataAsync(new Uri(url));

				while (!done.WaitOne(500))
				{
					if (context.CancellationToken)
					{
						client.CancelAsync();
						throw new OperationCanceledException();
					}
				}

				if (error != null)
					throw new System.Reflection.TargetInvocationException(error); // Simplify the exception handling through an intermediate exception

				return result;
			}

			public class SDKWrapper
			{
				public string SDKType => _SDK.sdkType;
				public string SDKVersion => _SDK.sdkVersion;

				/// <summary>
				/// Shows the local status unless it is "none", in which case the remote status is
				/// shown.
				/// </summary>
				public string SDKStatus => _SDK.sdkStatus is var status && status.local != "none"
					? status.local
					: status.remote;
				/// <summary>
				/// An entry with null tags counts as stable.
				/// </summary>
				public bool IsUnstable => _SDK.tags?.Contains("unstable") == true;

				private ModelImpl _ModelImpl;

				private NRFUtilSDKList.Entries _SDK;

				public SDKWrapper(ModelImpl modelImpl, NRFUtilSDKList.Entries e)
				{
					_ModelImpl = modelImpl;
					_SDK = e;
				}

				public override string ToString()
				{
					return _SDK.sdkVersion;
				}

				/// <summary>
				/// An exact, case-sensitive comparison with "type/version", such as "nrf/v2.5.0".
				/// </summary>
				public bool MatchesSDKVersion(string versionHint) => versionHint == _SDK.sdkType + "/" + _SDK.sdkVersion;

				/// <summary>
				/// A case-insensitive substring match against the version or the type. A null or
				/// empty filter matches every entry, and a null field never matches.
				/// </summary>
				public bool MatchesFilter(string filter)
				{
					if (string.IsNullOrEmpty(filter)) return true;

					if (_SDK.sdkVersion?.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
						return true;

					if (_SDK.sdkType?.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
						return true;

					return false;
				}
			}
		}
	}
}
