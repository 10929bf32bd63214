/*
 * Code-behind for a user control whose constructor loads its markup-defined content through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using VisualGDB.WPF.Wizards;

namespace VisualGDB.WPF.LinuxKernel
{
    public partial class KGDBoCConnectionSettingsControl : UserControl
    {
        public KGDBoCConnectionSettingsControl()
        {
            InitializeComponent();
        }
    }
}
