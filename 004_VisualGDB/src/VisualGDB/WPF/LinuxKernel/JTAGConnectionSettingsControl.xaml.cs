/*
 * Code-behind for a user control that builds its content through InitializeComponent and keeps an
 * ApplyVsTheme flag in a plain backing field, with no change notification.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Common_GUI.WPF;

namespace VisualGDB.WPF.LinuxKernel
{
    public partial class JTAGConnectionSettingsControl : UserControl
    {
        bool _ApplyVsTheme;

        public JTAGConnectionSettingsControl()
        {
            InitializeComponent();
        }

        public bool ApplyVsTheme { get => _ApplyVsTheme; set => _ApplyVsTheme = value; }

        private void ctl_ConnectionTestStarting(object sender, System.EventArgs e)
        {
        }
    }
}
