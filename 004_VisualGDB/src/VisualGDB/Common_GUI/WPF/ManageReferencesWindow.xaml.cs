/*
 * Modal editor for a CMake reference set, bound directly to its References collection so edits
 * apply to it in place. Run shows the window and returns true only when the user accepts. The
 * optional validator runs on accept, and any exception it throws is shown to the user and keeps
 * the window open.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using VisualGDBExtensibility;

namespace VisualGDB.Common_GUI.WPF
{
    /// <summary>
    /// Interaction logic for ManageReferencesWindow.xaml
    /// </summary>
    public partial class ManageReferencesWindow : Window
    {
        readonly CMakeEditManager.EditableReferenceSet _References;
        readonly Action<CMakeEditManager.EditableReferenceSet> _Validator;

        private ManageReferencesWindow(CMakeEditManager.EditableReferenceSet references, Action<CMakeEditManager.EditableReferenceSet> validator)
        {
            _References = references;
            _Validator = validator;

            InitializeComponent();
            DataContext = _References.References;
        }

        static internal bool Run(CMakeEditManager.EditableReferenceSet references, Action<CMakeEditManager.EditableReferenceSet> validator = null)
        {
            // The references are edited in place, so a false result does not undo changes made
            // before cancelling.
            return new ManageReferencesWindow(references, validator).ShowDialog() == true;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A validator rejects the set by throwing; DialogResult is then never set and the
                // window stays open.
                _Validator?.Invoke(_References);
                DialogResult = true;
            }
            catch (Exception ex)
            {
                Dialogs2.ShowException(ex);
            }
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void ListBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            ListBox lb = sender as ListBox;
            if (e.Key == Key.Space && lb != null)
            {
                // Only editable references among the selected rows are toggled; other selected
                // rows are skipped.
                CMakeEditManager.EditableTargetReference[] selected = lb.SelectedItems.OfType<CMakeEditManager.EditableTargetReference>().Where(r => r.IsEditable).ToArray();

                // All toggled rows get one value, the inverse of the first one's state, for
                // example a checked first row clears every selected row.
                bool newValue = !(selected.FirstOrDefault()?.IsSelected == true);
                foreach (CMakeEditManager.EditableTargetReference r in selected)
                    r.IsSelected = newValue;
            }
        }
    }
}
