/*
 * Lets the user edit the base directory for SDKs, keeping the edit in the view model until OK
 * writes it back to the settings object. The control can only be created through
 * ModelImpl.ConfigureWindowAndCreateControl, since its constructor is private. The reset button
 * delegates to the model and reports any exception rather than letting it escape the click
 * handler.
 */
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;
using System.Windows.Controls;

namespace VendorSDKManager.GUI
{
    /// <summary>
    /// Interaction logic for SimpleSDKLocationSetupDialog.xaml
    /// </summary>
    public partial class SimpleSDKLocationSetupDialog : UserControl
    {
        private readonly PortableGUIService _Service;
        private SimpleSDKLocationSetupDialog(PortableGUIService service, ModelImpl model)
        {
            Model = model;
            _Service = service;
            InitializeComponent();
        }

        public ModelImpl Model { get; }
        private void ResetDirectories_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                Model.ResetDirectories();
            }
            catch (System.Exception ex)
            {
                PortableGUIService.ReportException(this, ex);
            }
        }

        public class ModelImpl : ObservableBase, IModalViewModelWithResult<bool>
        {
            private readonly SdkLocationSettings _Mgr;
            /// <summary>
            /// Null means the user has not edited the value, so BaseDirectory shows the settings'
            /// own value.
            /// </summary>
            private string _BaseDirectoryOverride;

            public string SetupWindowTitle => _Mgr.SDKSetupDialogTitle;

            public ModelImpl(SdkLocationSettings mgr)
            {
                _Mgr = mgr;
            }

            public string BaseDirectory
            {
                get => _BaseDirectoryOverride ?? _Mgr.BaseDirectory;
                set
                {
                    _BaseDirectoryOverride = value;
                    OnPropertyChanged(nameof(BaseDirectory));
                }
            }
            public void ResetDirectories()
            {
                // Resetting sets the override to the settings' SDKsDirectory, so the box shows
                // that directory until OK stores it.
                BaseDirectory = _Mgr.SDKsDirectory;
                OnPropertyChanged(nameof(BaseDirectory));
            }

            /// <summary>
            /// Only OK copies the shown directory (override or settings value) into the settings
            /// and returns true. Any other button leaves the settings untouched and returns false.
            /// </summary>
            public bool CompleteOrThrow(ModalDialogButtonClickedEventArgs args)
            {
                if(args.CommonButton == CommonBarButton.OK)
                {
                    _Mgr.BaseDirectory = BaseDirectory;
                    return true;
                }
                return false;
            }

            public UserControl ConfigureWindowAndCreateControl(PortableGUIService service, ModalContentWindow window, BottomButtonBar bar)
            {
                return new SimpleSDKLocationSetupDialog(service, this);
            }
        }
    }
}
