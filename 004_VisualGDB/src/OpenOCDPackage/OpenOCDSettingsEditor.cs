// Its RebuildFromInterop is a stand-in (named in the README): reading an imported launch
// configuration again needs the launch-configuration translation (InteropSettingsConverter's JSON
// layer), which is in no part, so it refuses with a message saying so.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using BSPEngine;
using Dravidor.GUI.Portable.Services;

namespace OpenOCDPackage
{
	/// <summary>
	/// The view model of the OpenOCD settings screen: edits the OpenOCD program, the interface and
	/// target scripts (picked from OpenOCD's scripts folder, on the remote host when OpenOCD runs
	/// there) and the adapter frequencies, checks them and builds the settings the host saves.
	/// </summary>
	public class OpenOCDSettingsEditor : ObservableBase
	{
		/// <summary>
		/// A script choice that the screen's "select manually" link lets the user browse for.
		/// </summary>
		public interface IBrowseableScriptSelector
		{
			void Browse(DependencyObject owner);
		}

		public class ScriptSelector : ObservableBase, IBrowseableScriptSelector
		{
			readonly OpenOCDSettingsEditor _Editor;
			readonly string _PropertyName;
			readonly string _Title;
			string _Path;

			public ScriptSelector(OpenOCDSettingsEditor editor, string propertyName, string title, string path)
			{
				_Editor = editor;
				_PropertyName = propertyName;
				_Title = title;
				_Path = path;
			}

			/// <summary>
			/// Relative to OpenOCD's scripts folder when the script is inside it.
			/// </summary>
			public string Path
			{
				get => _Path;
				set { _Path = value; OnPropertyChanged(); _Editor.OnPropertyChanged(_PropertyName); }
			}

			/// <summary>
			/// A cancelled picker keeps the current script.
			/// </summary>
			public void Browse(DependencyObject owner)
			{
				const string filter = "OpenOCD scripts|*.cfg";
				string scripts = _Editor.ScriptsDirectory;
				string path;
				if (_Editor._RemoteContext != null)
					path = _Editor._RemoteContext.BrowseForFiles(scripts, _Title, filter);
				else
					path = PortableGUIService.LocateOnce(owner, false)?.CommonDialogs.ShowFileDialog(new FileBrowseRequest(FileDialogType.Open, _Title, filter) { InitialDir = scripts });
				if (path == null)
					return;
				path = path.Replace('\\', '/');
				string prefix = scripts?.Replace('\\', '/').TrimEnd('/') + "/";
				if (scripts != null && path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
					path = path.Substring(prefix.Length);
				Path = path;
			}

			public override string ToString() => _Path;
		}

		readonly string _MethodDirectory;
		readonly OpenOCDDebugController _Controller;
		readonly bool _InteropMode;
		readonly OpenOCDSettings _Settings;
		IRemoteHostingContext _RemoteContext;

		public ScriptSelector InterfaceScript { get; }
		public ScriptSelector TargetScript { get; }

		public event EventHandler SettingsChanged;

		/// <summary>
		/// Null settings give new ones; a probe found on this computer then names the interface
		/// script after its interface ID. interopMode: the settings mirror an imported launch
		/// configuration (see RebuildFromInterop).
		/// </summary>
		public OpenOCDSettingsEditor(IBSPConfiguratorHost host, string methodDirectory, OpenOCDSettings settings, KnownInterfaceInstance probe, OpenOCDDebugController controller, bool interopMode)
		{
			_MethodDirectory = methodDirectory;
			_Controller = controller;
			_InteropMode = interopMode;
			_Settings = settings ?? new OpenOCDSettings();
			if (settings == null && probe?.Interface?.ID != null)
				_Settings.InterfaceScript = "interface/" + probe.Interface.ID + ".cfg";
			InterfaceScript = new ScriptSelector(this, nameof(InterfaceScript), "Select the interface script", _Settings.InterfaceScript);
			TargetScript = new ScriptSelector(this, nameof(TargetScript), "Select the target script", _Settings.TargetScript);
		}

		protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
		{
			base.OnPropertyChanged(name);
			SettingsChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// OpenOCD's scripts folder beside the program (share/openocd/scripts), or in the debug
		/// method's folder when no program is chosen.
		/// </summary>
		string ScriptsDirectory
		{
			get
			{
				string root = string.IsNullOrEmpty(OpenOCDBinaryPath) ? _MethodDirectory : Path.GetDirectoryName(Path.GetDirectoryName(OpenOCDBinaryPath));
				return root == null ? null : Path.Combine(root, "share", "openocd", "scripts");
			}
		}

		public string OpenOCDBinaryPath
		{
			get => _Settings.OpenOCDBinaryPath;
			set { _Settings.OpenOCDBinaryPath = value; OnPropertyChanged(); }
		}

		public int NormalScriptFrequency
		{
			get => _Settings.NormalScriptFrequency;
			set { _Settings.NormalScriptFrequency = value; OnPropertyChanged(); }
		}

		public int BoostedScriptFrequency
		{
			get => _Settings.BoostedScriptFrequency;
			set { _Settings.BoostedScriptFrequency = value; OnPropertyChanged(); }
		}

		public void SetRemoteContext(IRemoteHostingContext ctx)
		{
			_RemoteContext = ctx;
		}

		/// <summary>
		/// The settings as edited; the command line names the chosen scripts and the normal
		/// frequency, or stays as it was (an imported one) when no script is chosen.
		/// </summary>
		public OpenOCDSettings BuildSettings()
		{
			var result = new OpenOCDSettings
			{
				OpenOCDBinaryPath = OpenOCDBinaryPath,
				InterfaceScript = InterfaceScript.Path,
				TargetScript = TargetScript.Path,
				NormalScriptFrequency = NormalScriptFrequency,
				BoostedScriptFrequency = BoostedScriptFrequency,
				CommandLine = _Settings.CommandLine,
				StartupCommands = new List<string>(_Settings.StartupCommands),
				InteropModeHint = _Settings.InteropModeHint,
			};
			if (!string.IsNullOrEmpty(result.InterfaceScript) || !string.IsNullOrEmpty(result.TargetScript))
			{
				var cl = new StringBuilder();
				if (!string.IsNullOrEmpty(result.InterfaceScript))
					cl.AppendFormat("-f {0} ", result.InterfaceScript);
				if (result.NormalScriptFrequency != 0)
					cl.AppendFormat("-c \"{0} {1}\" ", _Controller?.AdapterSpeedCommand ?? "adapter speed", result.NormalScriptFrequency);
				if (!string.IsNullOrEmpty(result.TargetScript))
					cl.AppendFormat("-f {0} ", result.TargetScript);
				result.CommandLine = cl.ToString().TrimEnd();
			}
			return result;
		}

		/// <summary>
		/// Null when the settings can be saved; otherwise the message to show. The program is only
		/// looked for on this computer when OpenOCD runs here.
		/// </summary>
		public string ValidateSettings()
		{
			if (string.IsNullOrEmpty(OpenOCDBinaryPath))
				return "Please specify the OpenOCD executable.";
			if (_RemoteContext == null && !File.Exists(OpenOCDBinaryPath))
				return "The OpenOCD executable does not exist: " + OpenOCDBinaryPath;
			if (string.IsNullOrEmpty(InterfaceScript.Path) && string.IsNullOrEmpty(_Settings.CommandLine))
				return "Please select the interface script of your debug probe.";
			if (NormalScriptFrequency < 0 || BoostedScriptFrequency < 0)
				return "The adapter frequency cannot be negative.";
			return null;
		}

		/// <summary>
		/// No stub error is known that a change of these settings would fix: the caller reports it.
		/// </summary>
		public bool TryFixSettingsFromStubError(IGDBStubInstance stub) => false;

		/// <summary>
		/// The default device names no target script: OpenOCD then takes the device from the
		/// interface (board) script and the command line.
		/// </summary>
		public void ResetToDefaultDevice()
		{
			TargetScript.Path = null;
		}

		public void ShowJTAGHelp()
		{
			Process.Start("https://docs.example/documentation/openocd/jtag");
		}

		/// <summary>
		/// Reading an imported launch configuration again needs the launch-configuration translation
		/// (InteropSettingsConverter's JSON layer), which is not part of this build; the screen
		/// reports the refusal.
		/// </summary>
		public void RebuildFromInterop()
		{
			if (!_InteropMode && _Settings.InteropModeHint == null)
				throw new InvalidOperationException("These settings were not imported from a launch configuration.");
			throw new NotSupportedException("The launch configuration translation is not part of this build.");
		}
	}
}
