/*
 * A WPF control edits common GDB server settings through a nested view model. The model copies
 * each settings field into an observable property or gated value, and it builds a new settings
 * object from them when read. RunInModalWindow hands a model to the GUI service, which calls
 * ConfigureWindowAndCreateControl to create the control and CompleteOrThrow when a button is
 * clicked. A null result from that call means the dialog was cancelled.
 */
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;
using System.Windows.Controls;

namespace VisualGDB.GUI.Portable.PropertyPages.Debugging
{
    /// <summary>
    /// Interaction logic for CommonGDBServerSettingsControl.xaml
    /// </summary>
    public partial class CommonGDBServerSettingsControl : UserControl
    {
        public CommonGDBServerSettingsControl(VisualGDBProjectHelpers.CommonGDBServerSettings settings) : this(new ModelImpl() { Settings = settings })
        {
        }

        /// <summary>
        /// Model is set before InitializeComponent because the property is get-only and raises no
        /// change notification, so anything in the XAML that reads it must find it already set.
        /// </summary>
        public CommonGDBServerSettingsControl(ModelImpl model)
        {
            Model = model;
            InitializeComponent();
        }

        /// <summary>
        /// Passing null is safe because the Settings setter swaps null for a default settings
        /// object.
        /// </summary>
        public CommonGDBServerSettingsControl() : this((VisualGDBProjectHelpers.CommonGDBServerSettings)null)
        {
        }

        public ModelImpl Model { get; }

        /// <summary>
        /// Returns false and leaves the caller's settings untouched when the service yields null,
        /// as it does for any button but OK; otherwise it overwrites them with the new object.
        /// </summary>
        public static bool RunInModalWindow(PortableGUIService service, ref VisualGDBProjectHelpers.CommonGDBServerSettings settings)
        {
            var model = new ModelImpl() { Settings = settings };

            var result = service.ShowModelBasedWindow<VisualGDBProjectHelpers.CommonGDBServerSettings>(model);
            if (result == null)
                return false;

            settings = result;
            return true;
        }

        public class ModelImpl : ObservableBase, IModalViewModelWithResult<VisualGDBProjectHelpers.CommonGDBServerSettings>
        {
            bool _SendBreaksToGDBServer;
            public bool SendBreaksToGDBServer
            {
                get { return _SendBreaksToGDBServer; }
                // Raises the notification on every assignment, even when the value is unchanged.
                set { _SendBreaksToGDBServer = value; OnPropertyChanged(nameof(SendBreaksToGDBServer)); }
            }

            public GatedTextValue SuccessfullyStartedRegex { get; } = new GatedTextValue(null);

            public GatedIntValue StartTimeout { get;  } = new GatedIntValue(0, 5000);

            bool _TerminateOnExit;
            public bool TerminateOnExit
            {
                get { return _TerminateOnExit; }
                // KeepRunning is derived from this flag, so its notification has to be raised here
                // as well.
                set { _TerminateOnExit = value; OnPropertyChanged(nameof(TerminateOnExit)); OnPropertyChanged(nameof(KeepRunning)); }
            }

            /// <summary>
            /// KeepRunning is the inverse view of TerminateOnExit; setting it to true stores false
            /// in TerminateOnExit.
            /// </summary>
            public bool KeepRunning { get => !TerminateOnExit; set { TerminateOnExit = !value; } }

            int _ExitTimeout;
            public int ExitTimeout { get => _ExitTimeout; set { _ExitTimeout = value; OnPropertyChanged(nameof(ExitTimeout)); } }

            public GatedIntValue RegexGroupOverride { get; } = new GatedIntValue(0, 1);
            public VisualGDBProjectHelpers.CommonGDBServerSettings Settings
            {
                // Each read builds a fresh object, so changing the returned instance does not
                // update the model.
                get
                {
                    return new VisualGDBProjectHelpers.CommonGDBServerSettings
                    {
                        SendCtrlCToGDBServer = SendBreaksToGDBServer,
                        SuccessfullyStartedRegex = SuccessfullyStartedRegex.EffectiveValue,
                        StartTimeout = StartTimeout.EffectiveValue,
                        ExitTimeout = ExitTimeout,
                        TerminateGDBServerOnExit = TerminateOnExit,
                        PortGroupIndexInStartedRegex = RegexGroupOverride.EffectiveValue
                    };
                }
                set
                {
                    // A null input loads the defaults of a new settings object instead of failing.
                    if (value == null)
                        value = new VisualGDBProjectHelpers.CommonGDBServerSettings();

                    SendBreaksToGDBServer = value.SendCtrlCToGDBServer;
                    SuccessfullyStartedRegex.EffectiveValue = value.SuccessfullyStartedRegex;
                    StartTimeout.EffectiveValue = value.StartTimeout;
                    ExitTimeout = value.ExitTimeout;
                    TerminateOnExit = value.TerminateGDBServerOnExit;
                    RegexGroupOverride.EffectiveValue = value.PortGroupIndexInStartedRegex;
                }
            }

            /// <summary>
            /// The window and the button bar are left as they are; the control shares this model
            /// instance.
            /// </summary>
            public UserControl ConfigureWindowAndCreateControl(PortableGUIService service, ModalContentWindow window, BottomButtonBar bar)
            {
                return new CommonGDBServerSettingsControl(this);
            }

            public VisualGDBProjectHelpers.CommonGDBServerSettings CompleteOrThrow(ModalDialogButtonClickedEventArgs args)
            {
                // Any button other than OK returns null, which RunInModalWindow treats as a
                // cancel.
                if (args.CommonButton != CommonBarButton.OK)
                    return null;
                return Settings;
            }
        }
    }
}
