/*
 * Lets the user pick an Espressif SDK (ESP-IDF, ESP-ADF or the ESP8266 RTOS SDK), a branch or tag
 * and a target folder, then clones it with git and records the result. The controller is the
 * window's data context. It fills its list of branch and tag names on a background thread, which
 * hands the list back to the UI dispatcher. Changes to Tag, CheckoutMode or SDKType recompute
 * CheckoutLocation through the OnPropertyChanged override. When OK is clicked, CheckoutIDF checks
 * the input and GCC compatibility, runs the git steps, and exposes InstalledCheckout only if every
 * step succeeds.
 */
using MeldeTia.Settings;
using MeldeTia.Tools;
using Dravidor.GUI.WPF.Controls.Basic;
using Dravidor.GUI.Portable.Legacy;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;

namespace VisualGDB.WPF.Embedded
{
	/// <summary>
	/// Interaction logic for ESPIDFDownloadWindow.xaml
	/// </summary>
	public partial class ESPIDFDownloadWindow : Window
	{
		public readonly ControllerImpl Controller;
		public ESPIDFDownloadWindow(EspressifToolchainInfo context, IDFCheckoutDatabase.SDKType typeFilter, string defaultCheckoutVersion = null)
		{
			InitializeComponent();
			// The controller must exist before the dialog is confirmed, since the OK and hyperlink
			// handlers call into it.
			this.DataContext = Controller = new ControllerImpl(context, typeFilter, defaultCheckoutVersion);
		}

		private void OKCancelBar_OKClicked(object sender, OKCancelBar.CancellableEventArgs e)
		{
			Controller.CheckoutIDF(e);
		}

		private void Hyperlink_Click(object sender, RoutedEventArgs e)
		{
			Controller.OpenReleasesPage();
		}

		public class ControllerImpl : ObservableBase
		{
			public enum IDFCheckoutMode
			{
				Master,
				Tag,
				Commit,
			}

			private EspressifToolchainInfo _Context;
			private IDFCheckoutDatabase.SDKType _SDKType;
			private IDFCheckoutMode _CheckoutMode;
			private string _CompatibleIDFVersions;
			private string _Tag;
			private string[] _Tags;
			private string _CheckoutLocation;
			private bool _SingleBranchMode = true;
			/// <summary>
			/// Remote used both for ls-remote and for clone. Any type not listed, including Any,
			/// falls back to the ESP-IDF repository.
			/// </summary>
			private string _SDKURL {
				get
				{
					switch (_SDKType)
					{
						case IDFCheckoutDatabase.SDKType.ESPADF:
							return "https://github.com/espressif/esp-adf";
						case IDFCheckoutDatabase.SDKType.RTOS_SDK:
							return "https://github.com/espressif/ESP8266_RTOS_SDK";
						default:
						case IDFCheckoutDatabase.SDKType.ESPIDF:
							return "https://github.com/espressif/esp-idf.git";
					}
				}
			}

			/// <summary>
			/// Null unless the toolchain is ESP32 and the filter is Any. Only then can the user
			/// choose between ESP-IDF and ESP-ADF.
			/// </summary>
			public IDFCheckoutDatabase.SDKType[] SDKTypes { get; }

			public ControllerImpl(EspressifToolchainInfo context, IDFCheckoutDatabase.SDKType typeFilter, string defaultCheckoutVersion)
			{
				_Context = context;
				var filePath = Path.Combine(_Context.VisualGDBUserDataDirectory, "CompatibleIDFVersions.txt");
				if (File.Exists(filePath))
					CompatibleIDFVersions = File.ReadAllText(filePath);
				else
					CompatibleIDFVersions = null;

				// Non-ESP32 toolchains are always forced to the RTOS SDK, whatever filter was
				// passed.
				if(!context.IsESP32)
				{
					_SDKType = IDFCheckoutDatabase.SDKType.RTOS_SDK;
				}
				else if (typeFilter == IDFCheckoutDatabase.SDKType.Any)
				{
					SDKTypes = new[] {
						IDFCheckoutDatabase.SDKType.ESPIDF,
						IDFCheckoutDatabase.SDKType.ESPADF,
					};
					_SDKType = IDFCheckoutDatabase.SDKType.ESPIDF;
				}
				else
					_SDKType = typeFilter;

				// Tag is set before CheckoutMode, so the location computed after the mode change
				// already uses that tag.
				if (!string.IsNullOrEmpty(defaultCheckoutVersion))
				{
					Tag = defaultCheckoutVersion;
					CheckoutMode = IDFCheckoutMode.Tag;
				}
				else
					CheckoutMode = IDFCheckoutMode.Master;
				// Runs in the background so the window opens without waiting on the network.
				new Thread(TagFetchThreadBody).Start();
			}

			public IDFCheckoutDatabase.SDKType SDKType
			{
				get { return _SDKType; }
				set
				{
					_SDKType = value;
					OnPropertyChanged(nameof(SDKType));
					OnPropertyChanged(nameof(VersionLabelText));
					// Clears the old list and selection, then fetches names for the new SDK.
					// Results from an earlier fetch are dropped in ApplyTags.
					Tags = null;
					Tag = null;
					new Thread(TagFetchThreadBody).Start();
				}
			}

			public string VersionLabelText
			{
				get
				{
					return IDFCheckoutDatabase.FormatSDKType(_SDKType) + " version:";
				}
			}

			/// <summary>
			/// Captured on the constructing thread, the UI thread, so fetch results can be
			/// marshalled back to it.
			/// </summary>
			private readonly Dispatcher _Dispatcher = Dispatcher.CurrentDispatcher;

			private void TagFetchThreadBody()
			{
				try
				{
					var url = _SDKURL;
					// Branch lines give the branch name. Tag lines whose name contains braces
					// (peeled entries such as v4.4^{}) are skipped. For example,
					// "ab12\trefs/heads/release/v4.4" yields release/v4.4.
					var rgLine = new Regex("^[0-9a-fA-F]+[ \t]+refs/heads/(.*)$");
					var rgLine2 = new Regex("^[0-9a-fA-F]+[ \t]+refs/tags/([^{}]+)$");
					var output = IDFCheckoutSelector.RunGitAndGetOutput(_Context, null, "ls-remote " + url);
					var tags = output.Select(l =>
					{
						var match = rgLine.Match(l);
						if (!match.Success)
							match = rgLine2.Match(l);
						if(match.Success)
							return match.Groups[1].Value;
						return null;
					}).WhereNotNullArray();

					// Any failure, such as git missing or offline, is swallowed and leaves Tags
					// empty.
					_Dispatcher.BeginInvoke(new Action(() => ApplyTags(url, tags)));
				}
				catch { }
			}

			private void ApplyTags(string url, string[] tags)
			{
				try
				{
					// Drops the result if the SDK type changed while this fetch was running,
					// because _SDKURL then differs from the URL that was queried.
					if (url == _SDKURL)
					{
						Tags = tags.OrderByDescending(t => t, new TagComparer()).ToArray();
						// Sorting puts release branches first. The first non-master entry is used
						// only when no Tag is set yet, so a default version passed to the
						// constructor is kept.
						if (string.IsNullOrEmpty(Tag))
							Tag = Tags?.FirstOrDefault(t => t != "master");
					}
				}
				catch { }
			}

			private class TagComparer : IComparer<string>
			{
				/// <summary>
				/// Names starting with "release/" rank above all others, and ties use plain string
				/// order. With the descending sort this lists release branches first,
				/// newest-looking first, for example release/v5.0, release/v4.4, then master, v4.4.
				/// </summary>
				public int Compare(string x, string y)
				{
					var x2 = x?.StartsWith("release/") ?? false;
					var y2 = y?.StartsWith("release/") ?? false;
					if (x2 != y2)
						return x2 ? 1 : -1;
					else
						return (x ?? "").CompareTo(y ?? "");
				}
			}

			public IDFCheckoutMode CheckoutMode
			{
				get { return _CheckoutMode; }
				set
				{
					_CheckoutMode = value;
					OnPropertyChanged(nameof(CheckoutMode));
				}
			}

			public string CompatibleIDFVersions
			{
				get { return _CompatibleIDFVersions; }
				set
				{
					_CompatibleIDFVersions = value;
					OnPropertyChanged(nameof(CompatibleIDFVersions));
				}
			}

			public string Tag
			{
				get { return _Tag; }
				set
				{
					_Tag = value;
					OnPropertyChanged(nameof(Tag));
				}
			}

			public string[] Tags
			{
				get { return _Tags; }
				set
				{
					_Tags = value;
					OnPropertyChanged(nameof(Tags));
				}
			}

			public string CheckoutLocation
			{
				get { return _CheckoutLocation; }
				set
				{
					_CheckoutLocation = value;
					OnPropertyChanged(nameof(CheckoutLocation));
				}
			}

			public IDFCheckoutDatabase.IDFCheckout InstalledCheckout { get; private set; }

			public bool SingleBranchMode
			{
				get { return _SingleBranchMode; }
				set
				{
					_SingleBranchMode = value;
					OnPropertyChanged(nameof(SingleBranchMode));
				}
			}

			/// <summary>
			/// Any change to Tag, mode or SDK type overwrites CheckoutLocation, including a path
			/// the user typed by hand.
			/// </summary>
			protected override void OnPropertyChanged(string name)
			{
				base.OnPropertyChanged(name);
				if (name == nameof(Tag) || name == nameof(CheckoutMode) || name == nameof(SDKType))
					UpdateTargetDirectory();
			}

			public void OpenReleasesPage()
			{
				string name;
				switch (SDKType)
				{
					case IDFCheckoutDatabase.SDKType.ESPADF:
						name = "esp-adf";
						break;
					case IDFCheckoutDatabase.SDKType.ESPIDF:
						name = "esp-idf";
						break;
					case IDFCheckoutDatabase.SDKType.RTOS_SDK:
						name = "ESP8266_RTOS_SDK";
						break;
					default:
						// No releases page is opened for Any.
						return;
				}
				Process.Start($"https://github.com/espressif/{name}/releases");
			}

			private void UpdateTargetDirectory()
			{
				string subDir;
				switch (SDKType)
				{
					case IDFCheckoutDatabase.SDKType.ESPADF:
						subDir = "esp-adf";
						break;
					case IDFCheckoutDatabase.SDKType.ESPIDF:
						subDir = "esp-idf";
						break;
					case IDFCheckoutDatabase.SDKType.RTOS_SDK:
						subDir = "rtos-sdk";
						break;
					default:
						subDir = "sdks";
						break;
				}

				// Commit mode also names the folder after the last part of Tag. With an empty Tag
				// outside Master mode, the previous location is kept. Example: Master with ESP-IDF
				// gives <user data>\esp-idf\master, and Tag release/v4.4 gives <user
				// data>\esp-idf\v4.4.
				if (CheckoutMode == IDFCheckoutMode.Master)
					CheckoutLocation = Path.Combine(_Context.VisualGDBUserDataDirectory, $"{subDir}\\master");
				else if (!string.IsNullOrEmpty(Tag))
					CheckoutLocation = Path.Combine(_Context.VisualGDBUserDataDirectory, $"{subDir}\\{PathUtil2.ToFullPath(Tag)}");
			}

			private static string QuoteGitArgument(string value)
			{
				// Wraps the value in double quotes and escapes inner quotes. Null becomes an empty
				// quoted string.
				return "\"" + (value ?? "").Replace("\"", "\\\"") + "\"";
			}

			public void CheckoutIDF(OKCancelBar.CancellableEventArgs e)
			{
				try
				{
					// Keeps the dialog open on any validation error, cancellation or failure. It
					// is cleared only after every step succeeds.
					e.Cancel = true;
					if (string.IsNullOrEmpty(CheckoutLocation))
						throw new Exception("Please specify the target directory");
					string gitOptions = "";
					bool strictCompatibility = false;
					if (CheckoutMode == IDFCheckoutMode.Tag)
					{
						if (string.IsNullOrEmpty(Tag))
							throw new Exception("Please specify the tag to checkout (e.g. release/v3.0).");
						gitOptions = "-b " + QuoteGitArgument(Tag);
						// Only 3.x release branches get the GCC 5 check. Every other tag, master
						// and commit mode get the GCC 8 or later check.
						strictCompatibility = Tag.StartsWith("release/v3");
					}

					if(_SDKType == IDFCheckoutDatabase.SDKType.ESPIDF && _Context.GCCVersion != null)
					{
						int compatible;
						// Takes the major version, for example 8 from "8.4.0". If that part isn't
						// a number the value stays 0, which triggers the GCC 8 warning.
						int.TryParse(_Context.GCCVersion.Split('.').FirstOrDefault(), out compatible);
						string warning = null;
						if (strictCompatibility)
						{
							if (compatible != 5)
								warning = "ESP-IDF 3.x is not compatible with this toolchain. It requires an older toolchain based on GCC 5.x that can be installed via VisualGDB Package Manager";
						}
						else if (compatible < 8)
						{
							warning = "ESP-IDF 4.0 and later is not compatible with this toolchain. It requires a newer toolchain based on GCC 8.x that can be installed via VisualGDB Package Manager";
						}

						if(warning != null && !Dialogs2.Confirm(warning + ".\nIgnore and continue?"))
							throw new OperationCanceledException();
					}

					Directory.CreateDirectory(CheckoutLocation);
					var ops = new List<ActionStep>();
					// Clones into the new folder itself ("."). For Tag mode the tag or branch is
					// passed with -b.
					var cmd = $"clone --recursive {gitOptions} {_SDKURL} .";
					if (SingleBranchMode)
						cmd += " --single-branch";
					ops.Add(new ActionStep("git clone <...>", GitCommandBuilder.Build(_Context, CheckoutLocation, cmd)));
					// Commit mode treats Tag as a commit. It checks it out onto a new branch named
					// Tag plus "_checkout", then syncs submodules to match.
					if (CheckoutMode == IDFCheckoutMode.Commit)
					{
						ops.Add(new ActionStep($"git checkout {Tag}", GitCommandBuilder.Build(_Context, CheckoutLocation, $"checkout {QuoteGitArgument(Tag)} -b {QuoteGitArgument(Tag + "_checkout")}")));
						ops.Add(new ActionStep($"git submodule update", GitCommandBuilder.Build(_Context, CheckoutLocation, $"submodule update -r --checkout --force --init")));
					}

					ActionStep[] ops2 = ops.ToArray();
					string label = "Cloning ESP-IDF";
					string errorMessage = "Failed to clone ESP-IDF. Please check the git output.";
					bool showGitOutputWindow = true;
					Action<string, IItemizedProgressReporter> onInvalidGitOutput = GitPathLocator.ReportError;
					HelpTopics.HelpTopic? helpTopic = null;
					ProgramRunner.InstallPackages(ops2, label, errorMessage, showGitOutputWindow, onInvalidGitOutput, helpTopic);
					// Master mode records "master" as the version. The subdirectory is stored
					// relative to the user data folder.
					InstalledCheckout = new IDFCheckoutDatabase.IDFCheckout() { Version = CheckoutMode == IDFCheckoutMode.Master ? "master" : Tag, Subdirectory = IDFCheckoutSelector.Win32PathToRelativeCygwinPath(_Context.VisualGDBUserDataDirectory, CheckoutLocation), Type = _SDKType };
					// Toolchains with stand-alone tools run ESP-IDF's scripts from a virtual Python
					// environment of the checkout, made right after cloning.
					if (_Context.UsesStandAloneTools)
						IDFCheckoutManager.ProvideVirtualPythonEnvironment(_Context, CheckoutLocation, YesNoAsk.Yes, new PythonClientSubsystem.IdfCheckoutSource(InstalledCheckout), false);
					e.Cancel = false;
				}
				catch (Exception ex)
				{
					Dialogs2.ReportException(ex, true);
				}
			}
		}
	}
}
