/*
 * Adapts a snippet editor to the modal-dialog service: the dialog shows the editor's embedded
 * presenter and saves the editor when closed with OK.
 */
using Dravidor.GUI.Portable.AttachedProperties;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;
using System;
using System.Windows;
using System.Windows.Controls;

public partial class AugmentationEditorHost
{
    private class SnippetDialogViewModel : IModalViewModelWithResult<bool>
    {
        private SnippetEditorBase _Model;
        public SnippetDialogViewModel(SnippetEditorBase model)
        {
            _Model = model;
        }

        public bool CompleteOrThrow(ModalDialogButtonClickedEventArgs args)
        {
            // Any other button closes the dialog without saving and reports false.
            if (args.CommonButton == CommonBarButton.OK)
            {
                _Model.Save();
                return true;
            }
            return false;
        }

        public UserControl ConfigureWindowAndCreateControl(PortableGUIService owner, ModalContentWindow window, BottomButtonBar bar)
        {
            // Only a UserControl presenter can be hosted. Its title comes from the edited tree and
            // its size is fixed at 1200 by 800, while any other presenter type throws
            // NotSupportedException.
            if (_Model.EmbeddedPresenter is UserControl ctl)
            {
                ModalContentProperties.SetPresenterTitle(ctl, _Model.Title);
                ModalContentProperties.SetPresenterWidth(ctl, 1200);
                ModalContentProperties.SetPresenterHeight(ctl, 800);

                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                return ctl;
            }
            throw new NotSupportedException();
        }
    }    
}
