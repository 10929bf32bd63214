/*
 * Hosts the OpenOCD settings editor as a user control that implements
 * ICustomDebugMethodConfigurator2. The constructor only stores the debug method, host and
 * controller. SetConfiguration creates the OpenOCDSettingsEditor, gives it any remote hosting
 * context already received, forwards its change events and publishes it through the Editor styled
 * property for binding. Most click handlers delegate to that editor, so they need SetConfiguration
 * to have run first. Failures from browsing, rebuilding and locating the executable are reported
 * instead of propagated.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Services;
using BSPEngine;

namespace OpenOCDPackage.GUI
{
	/// <summary>
	/// Interaction logic for PortableOpenOCDSettingsControl.xaml
	/// </summary>
	public partial class PortableOpenOCDSettingsControl : UserControl, ICustomDebugMethodConfigurator2
	{
		LoadedBSP.LoadedDebugMethod _Method;
		IBSPConfiguratorHost _Host;
		readonly OpenOCDDebugController _Controller;
		/// <summary>
		/// Backed by EditorProperty so the markup can bind to the editor; it stays null until
		/// SetConfiguration assigns it.
		/// </summary>
		public OpenOCDSettingsEditor Editor { get => EditorProperty.GetValue(this); set => EditorProperty.SetValue(this, value); }

		public static readonly StyledProperty<OpenOCDSettingsEditor> EditorProperty = PortablePropertyFactory<OpenOCDSettingsEditor>.Register<PortableOpenOCDSettingsControl>(nameof(Editor), null);

		public PortableOpenOCDSettingsControl(LoadedBSP.LoadedDebugMethod method, IBSPConfiguratorHost host, OpenOCDDebugController controller)
		{
			_Method = method;
			_Host = host;
			_Controller = controller;
			// The controller also serves as the settings type provider.
			TypeProvider = controller;
			InitializeComponent();
		}

		public object Control => this;
		/// <summary>
		/// Null before SetConfiguration; otherwise each read builds a fresh settings object from
		/// the editor.
		/// </summary>
		public object Configuration => _Editor?.BuildSettings();
		public BSPEngine.ICustomSettingsTypeProvider TypeProvider { get; private set; }
		public bool SupportsLiveVariables => true;
		public string ToolLocationPrompt => "OpenOCD executable:";
		OpenOCDSettingsEditor _Editor;
		/// <summary>
		/// Kept so an editor created later still receives the context; SetRemoteHostingContext and
		/// SetConfiguration may come in either order.
		/// </summary>
		IRemoteHostingContext _RemoteContext;

		public event EventHandler SettingsChanged;

		public void SetConfiguration(object settings, KnownInterfaceInstance iface)
		{
			// Each call replaces the editor; settings that are not OpenOCDSettings reach the
			// editor as null.
			_Editor = new OpenOCDSettingsEditor(_Host, _Method.Directory, settings as OpenOCDSettings, iface, _Controller, false);
			_Editor.SetRemoteContext(_RemoteContext);
			// Re-raised with this control as the sender, so listeners subscribe to the control
			// rather than to each replaced editor.
			_Editor.SettingsChanged += (b, e) => SettingsChanged?.Invoke(this, EventArgs.Empty);
			// Assigned after setup, so bindings see an editor that already has its remote context
			// and event wiring.
			Editor = _Editor;
		}

		public string ValidateSettings()
		{
			// Returns null when no editor exists yet.
			return _Editor?.ValidateSettings();
		}

		private void SelectScriptManually(object sender, RoutedEventArgs e)
		{
			// The clicked element's DataContext is the script selector for that row; if it is not
			// browseable, nothing happens, and errors go to the host.
			try
			{
				(((FrameworkElement)sender).DataContext as OpenOCDSettingsEditor.IBrowseableScriptSelector)?.Browse(this);
			}
			catch (Exception ex)
			{
				_Host.ReportException(ex);
			}
		}

		private void ProtocolHelp_Click(object sender, RoutedEventArgs e)
		{
			Process.Start("https://docs.example/documentation/openocd/transport");
		}

		private void ResetNormalFrequency_Click(object sender, RoutedEventArgs e)
		{
			_Editor.NormalScriptFrequency = 0;
		}

		private void ResetBoostedFrequency_Click(object sender, RoutedEventArgs e)
		{
			_Editor.BoostedScriptFrequency = 0;
		}

		public bool TryFixSettingsFromStubError(IGDBStubInstance stub) => _Editor.TryFixSettingsFromStubError(stub);

		private void ResetToDefaultDevice(object sender, RoutedEventArgs e)
		{
			_Editor.ResetToDefaultDevice();
		}

		private void ShowJTAGHelp(object sender, RoutedEventArgs e)
		{
			_Editor.ShowJTAGHelp();
		}

		private void OpenMulticoreTutorial_Click(object sender, RoutedEventArgs e)
		{
			Process.Start("https://docs.example/tutorials/arm/ixviro32/multicore");
		}

		public void SetRemoteHostingContext(IRemoteHostingContext ctx)
		{
			// Stored even when no editor exists, so the next SetConfiguration applies it.
			_RemoteContext = ctx; _Editor?.SetRemoteContext(_RemoteContext);
		}

		private void RebuildFromInterop_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				_Editor.RebuildFromInterop();
			}
			catch (Exception ex)
			{
				// Reported through the portable GUI service with this control as the owner, unlike
				// script browsing, which reports through the host.
				PortableGUIService.ReportException(this, ex);
			}
		}
		private void BrowseForOpenOCD_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The filter matches files named openocd with any extension.
				var dlg = new FileBrowseRequest(FileDialogType.Open, "Locate OpenOCD executable", "OpenOCD|openocd.*");
				string path = PortableGUIService.LocateOnce(this, false)?.CommonDialogs.ShowFileDialog(dlg);

				// Null means the dialog was cancelled or no GUI service is installed;
				// the current path is left as it is.
				if (path == null)
					return;
				// Only reached with a chosen path, so a cancel leaves the editor untouched.
				_Editor.OpenOCDBinaryPath = path;
			}
			catch (Exception ex)
			{
				PortableGUIService.ReportException(this, ex);
			}
		}
	}
}
