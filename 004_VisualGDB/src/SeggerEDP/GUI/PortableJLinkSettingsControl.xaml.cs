/*
 * WPF settings panel for a debug method. The host calls SetConfiguration, which builds an editor
 * from the given settings or from defaults and binds it as the data context. Editor property
 * changes are relayed as SettingsChanged, and Configuration returns the editor's current settings.
 * Button handlers forward browse, device reset and device-list cancel requests to the editor.
 */
using BSPEngine;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Abstractions;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Animation;

namespace SeggerEDP.GUI
{
    /// <summary>
    /// Interaction logic for PortableJLinkSettingsControl.xaml
    /// </summary>
    public partial class PortableJLinkSettingsControl : UserControl, ICustomDebugMethodConfigurator
    {
        private SeggerDebugController _Controller;
        private SeggerDebugSettingsEditor _Editor;
        private LoadedBSP.LoadedDebugMethod _Method;
        private IBSPConfiguratorHost _Host;

        /// <summary>
        /// Backs Editor; it stays null until SetConfiguration assigns the same editor to it and to
        /// _Editor.
        /// </summary>
        public static readonly StyledProperty<SeggerDebugSettingsEditor> EditorProperty = PortablePropertyFactory<SeggerDebugSettingsEditor>.Register<PortableJLinkSettingsControl>(nameof(Editor), null);
        public SeggerDebugSettingsEditor Editor
        {
            get => EditorProperty.GetValue(this);
            set => EditorProperty.SetValue(this, value);
        }

        internal PortableJLinkSettingsControl(SeggerDebugController controller, LoadedBSP.LoadedDebugMethod method, IBSPConfiguratorHost host)
        {
            InitializeComponent();
            _Controller = controller;
            _Method = method;
            _Host = host;
        }

		public bool TryFixSettingsFromStubError(IGDBStubInstance error)
		{
			return false;
		}

		public object Control => this;

        /// <summary>
        /// Null until SetConfiguration has run.
        /// </summary>
        public object Configuration => _Editor?.Settings;
        public ICustomSettingsTypeProvider TypeProvider => _Controller;

        public bool SupportsLiveVariables => true;

        public event EventHandler SettingsChanged;

        public void SetConfiguration(object o, KnownInterfaceInstance f)
        {
            var s = o as SeggerDebugSettings;
            // Missing or wrongly typed input falls back to DefaultSettings, but s stays null so
            // that the nrf adjustment below applies only in that case.
            SeggerDebugSettings defaults = s ?? SeggerDebugSettings.DefaultSettings;
            Editor = _Editor = new SeggerDebugSettingsEditor(_Host, defaults, f, _Host.MCU?.ExpandedMCU?.ID, _Method.Directory);
            if (s == null)
            {
                // Applies only to fresh defaults: an MCU ID starting with nrf, in any case, turns
                // on reset after programming, while a null MCU or ID skips this.
                if(_Host.MCU?.ExpandedMCU?.ID?.StartsWith("nrf", StringComparison.CurrentCultureIgnoreCase) == true)
                    _Editor.ResetAfterProgramming = true;
            }
            _Editor.PropertyChanged += OnSettingsChanged;
            DataContext = _Editor;
        }

        private void OnSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Throws if called before SetConfiguration, because _Editor is still null at that point.
        /// </summary>
        public string ValidateSettings() => _Editor.ValidateSettings();

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            _Editor.Browse(Window.GetWindow(this));
        }

        private void Download_Click(object sender, RoutedEventArgs e)
        {
            // A failure to launch is ignored.
            try
            {
                System.Diagnostics.Process.Start("https://www.segger.com/jlink-software.html");
            }
            catch { }
        }

        private void ResetDevice_Click(object sender, RoutedEventArgs e)
        {
            _Editor.ResetDeviceToDefault();
        }

        void CancelLoad(object sender, RoutedEventArgs e)
        {
            // Null-conditional, so cancelling before any configuration does nothing.
            _Editor?.CancelDeviceListLoad();
        }
    }
}
