/*
 * Modal dialog that asks the user for one line of text. ModelImpl holds the title, prompt, label
 * and text, and raises change notifications so the XAML view can bind to them. The modal dialog
 * infrastructure first calls ConfigureWindowAndCreateControl, which sets the window title and
 * builds the view around this model. When a button is clicked it calls CompleteOrThrow, which
 * yields the entered text only for OK.
 */
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Services;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Dravidor.GUI.Portable.Dialogs.Common
{
    /// <summary>
    /// Interaction logic for StringInputDialog.xaml
    /// </summary>
    public partial class StringInputDialog : UserControl
    {
        /// <summary>
        /// The constructor is private, so the view is only created through
        /// ModelImpl.ConfigureWindowAndCreateControl. Model is set before InitializeComponent so it
        /// is already there while the XAML loads.
        /// </summary>
        private StringInputDialog(PortableGUIService service, ModelImpl model)
        {
            Model = model;
            _Service = service;
            InitializeComponent();
        }

        public ModelImpl Model { get; }
        private readonly PortableGUIService _Service;

        public class ModelImpl : ObservableBase, IModalViewModelWithResult<string>
        {
            private string _Title;

            public string Title
            {
                get { return _Title; }
                set { _Title = value; OnPropertyChanged(nameof(Title)); }
            }

            private string _Prompt;

            public string Prompt
            {
                get { return _Prompt; }
                set { _Prompt = value; OnPropertyChanged(nameof(Prompt)); }
            }

            private string _SameLineLabel;

            public string SameLineLabel
            {
                get { return _SameLineLabel; }
                set { _SameLineLabel = value; OnPropertyChanged(nameof(SameLineLabel)); }
            }

            private string _Text;

            public string Text
            {
                get { return _Text; }
                set { _Text = value; OnPropertyChanged(nameof(Text)); }
            }

            /// <summary>
            /// Optional check on the entered text. Because it returns nothing, it can only reject
            /// the text by throwing.
            /// </summary>
            private Action<string> _ValidationCallback;

            public ModelImpl(string title, string prompt, string sameLineLabel, string defaultValue = null, Action<string> validationCallback = null)
            {
                Title = title;
                Prompt = prompt;
                SameLineLabel = sameLineLabel;
                Text = defaultValue;
                _ValidationCallback = validationCallback;
            }

            /// <summary>
            /// Any button other than OK returns null. For OK, an exception from the validation
            /// callback leaves this method instead of the text being returned.
            /// </summary>
            public string CompleteOrThrow(ModalDialogButtonClickedEventArgs args)
            {
                if (args.CommonButton != CommonBarButton.OK)
                    return null;
                _ValidationCallback?.Invoke(_Text);
                return Text;
            }

            public UserControl ConfigureWindowAndCreateControl(PortableGUIService service, ModalContentWindow window, BottomButtonBar bar)
            {
                window.Title = this.Title;
                return new StringInputDialog(service, this);
            }
        }
    }
}
