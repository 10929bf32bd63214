/*
 * A DataTemplateSelector subclass with five settable templates, VM, KGDBoC, KGDBoE, JTAG and
 * Custom, which markup can assign as property values, one per kernel debug connection kind.
 */
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.WPF.Wizards.Linux.Kernel
{
    public class KernelDebugSettingsTemplateSelector : DataTemplateSelector
    {
        public DataTemplate VM
        {
            get; set;
        }
        public DataTemplate KGDBoC
        {
            get; set;
        }
        public DataTemplate KGDBoE
        {
            get; set;
        }
        public DataTemplate JTAG
        {
            get; set;
        }
        public DataTemplate Custom
        {
            get; set;
        }
    }
}
