/*
 * A modal dialog lets the user tick or untick editable references, optionally narrowed by a name
 * filter. Run wraps the references in ModelImpl and gives it to the GUI service, whose window gets
 * the ManageReferencesDialog control from the model. On OK the model passes the full, unfiltered
 * array to the optional validator. Selection is changed on the reference objects themselves, which
 * the caller's array also holds.
 */
using System.Linq;
using System.Windows.Controls;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.Portable.Abstractions;
using System.Windows.Input;

namespace GardaTec.Dialogs
{
    public static class ListBasedSelectionDialogWorkaround
    {
        /// <summary>
        /// Forwards unchanged to ListBasedSelectionDialog.Run, with the same class and
        /// IUserSelectableEntity constraints.
        /// </summary>
        public static T Run<T>(PortableGUIService service, string title, string labelText, T[] items) where T : class, IUserSelectableEntity
            => ListBasedSelectionDialog.Run<T>(service, title, labelText, items);
    }

    public partial class ManageReferencesDialog : UserControl
    {
        public ModelImpl Model { get; }
        private readonly PortableGUIService _Service;

        public ManageReferencesDialog(PortableGUIService service, ModelImpl model)
        {
            Model = model;
            _Service = service;
            InitializeComponent();
            listBox.AddPreviewKeyDown(ListBox_PreviewKeyDown);
        }

        public static bool Run(PortableGUIService guiService, IEditableReference[] references, System.Action<IEditableReference[]> validator = null)
        {
            var model = new ModelImpl(references, validator);
            return guiService.ShowModelBasedWindow<bool>(model);
        }

        void ListBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var listBox = sender as ListBox;
            if (e.Key == Key.Space && listBox != null)
            {
                var items = listBox.SelectedItems.OfType<IEditableReference>().Where(r => r.IsEditable).ToArray();
                // The new state is the inverse of the first editable selected item's state. If
                // that item is unticked, every item becomes ticked; otherwise every item becomes
                // unticked. With no editable items the loop does nothing.
                var value = items.FirstOrDefault()?.IsSelected == false;
                foreach (var r in items)
                    r.IsSelected = value;                
            }
        }

        public class ModelImpl : ObservableBase, IModalViewModelWithResult<bool>
        {
            readonly IEditableReference[] _References;
            readonly System.Action<IEditableReference[]> _Validator;

            IEditableReference[] _FilteredReferences;

            public IEditableReference[] FilteredReferences
            {
                get { return _FilteredReferences; }
                private set
                {
                    _FilteredReferences = value;
                    OnPropertyChanged(nameof(FilteredReferences));
                }
            }
            string _Filter;
            public string Filter
            {
                get { return _Filter; }
                set
                {
                    _Filter = value;
                    OnPropertyChanged(nameof(Filter));
                    // Every assignment recomputes FilteredReferences, even when the text is
                    // unchanged.
                    ApplyFilter();
                }
            }

            void ApplyFilter()
            {
                // A null or empty filter shows every reference; otherwise Name must contain the
                // filter as a case-insensitive substring, with a null Name treated as empty, so
                // filter "lib" keeps "MyLib.dll". A null reference array stays null.
                if (string.IsNullOrEmpty(_Filter))
                    FilteredReferences = _References;
                else
                    FilteredReferences = _References?.ArrayWhere(r => (r.Name ?? "").IndexOf(_Filter, System.StringComparison.OrdinalIgnoreCase) != -1);
            }

            public ModelImpl(IEditableReference[] references, System.Action<IEditableReference[]> validator)
            {
                _References = references;
                _Validator = validator;
                // Filter is still null here, so the initial FilteredReferences is the whole array.
                ApplyFilter();
            }

            public bool CompleteOrThrow(ModalDialogButtonClickedEventArgs args)
            {
                if (args.CommonButton != CommonBarButton.OK)
                    return false;

                // An exception thrown by the validator leaves this method before true is returned.
                _Validator?.Invoke(_References);
                return true;
            }

            public UserControl ConfigureWindowAndCreateControl(Dravidor.GUI.Portable.Services.PortableGUIService service, ModalContentWindow window, BottomButtonBar bar) => new ManageReferencesDialog(service, this);
        }
    }
}
