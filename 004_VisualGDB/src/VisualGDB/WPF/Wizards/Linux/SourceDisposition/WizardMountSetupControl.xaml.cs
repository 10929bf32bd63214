/*
 * A user control that exposes source directory, target directory and host name as bindable
 * dependency properties, each defaulting to null. When its setup button is handled by Setup_Click,
 * it raises SetupClicked with a flag telling whether a target directory is set.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.WPF.Wizards.Linux.SourceDisposition
{
    /// <summary>
    /// Interaction logic for WizardMountSetupControl.xaml
    /// </summary>
    public partial class WizardMountSetupControl : UserControl
    {
        public WizardMountSetupControl()
        {
            InitializeComponent();
        }



        public string SourceDirectory
        {
            get { return (string)GetValue(SourceDirectoryProperty); }
            set { SetValue(SourceDirectoryProperty, value); }
        }
        public static readonly DependencyProperty SourceDirectoryProperty =
            DependencyProperty.Register("SourceDirectory", typeof(string), typeof(WizardMountSetupControl), new PropertyMetadata(null));


        public string TargetDirectory
        {
            get { return (string)GetValue(TargetDirectoryProperty); }
            set { SetValue(TargetDirectoryProperty, value); }
        }
        public static readonly DependencyProperty TargetDirectoryProperty =
            DependencyProperty.Register("TargetDirectory", typeof(string), typeof(WizardMountSetupControl), new PropertyMetadata(null));

        public string HostName
        {
            get { return (string)GetValue(HostNameProperty); }
            set { SetValue(HostNameProperty, value); }
        }
        public static readonly DependencyProperty HostNameProperty =
            DependencyProperty.Register("HostName", typeof(string), typeof(WizardMountSetupControl), new PropertyMetadata(null));
        /// <summary>
        /// Carries the single flag computed when the setup click is raised to SetupClicked
        /// subscribers.
        /// </summary>
        public class SetupEventArgs : EventArgs
        {
            public readonly bool TargetDirectoryIsValid;
            public SetupEventArgs(bool targetDirectoryIsValid)
            {
                TargetDirectoryIsValid = targetDirectoryIsValid;
            }
        }

        public event EventHandler<SetupEventArgs> SetupClicked;

        private void Setup_Click(object sender, RoutedEventArgs e)
        {
            // "Valid" only means non-null here, so an empty TargetDirectory still reports true.
            // With no subscribers, the null-conditional call does nothing.
            SetupClicked?.Invoke(this, new SetupEventArgs(TargetDirectory != null));
        }
    }
}
