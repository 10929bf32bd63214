/*
 * WPF code-behind that creates the page controller and sets it as DataContext, so XAML bindings
 * reach its mode and path properties. It forwards mount-setup and subdirectory-list events to the
 * controller.
 */
using System;
using System.Linq;
using VisualGDB.Wizard.Linux;
using ZalmeZa.Building;
using ZalmeZa.Commands;
using System.Windows.Controls;
using VisualGDB.Wizard;
using System.Windows;

namespace VisualGDB.WPF.Wizards.Linux.SourceDisposition
{
	/// <summary>
	/// Interaction logic for LinuxSourceDispositionImportPage.xaml
	/// </summary>
	internal partial class LinuxSourceDispositionImportPage : UserControl
	{
		public LinuxSourceDispositionImportPage(bool deleteDisappearedFiles, LinuxSourceDispositionPageControllerBase.DirectSSHHintMode directSSHHint = LinuxSourceDispositionPageControllerBase.DirectSSHHintMode.CMake)
		{
			InitializeComponent();
			DataContext = Controller = new ControllerImpl(this, deleteDisappearedFiles) { DirectSSHHint = directSSHHint };
		}

		/// <summary>
		/// Parameterless form for XAML: files that disappeared are not deleted, and the CMake hint
		/// is used.
		/// </summary>
		public LinuxSourceDispositionImportPage() : this(false)
		{
		}


		public ControllerImpl Controller { get; }

		void SetupWindowsShare(object sender, WizardMountSetupControl.SetupEventArgs e)
		{
			Controller.SetupWindowsShare(e);
		}

		void SetupLinuxShare(object sender, WizardMountSetupControl.SetupEventArgs e)
		{
			Controller.SetupLinuxShare(e);
		}

		void BasicListEditor_EditValue(object sender, Dravidor.GUI.Portable.FilesAndLists.EditListEventArgs e)
		{
			// "a;;b" becomes ["a","b"]. Null text passes null to the picker as its initial
			// selection.
			var dirs = e.Text?.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
			// The edited list is joined back with ";" only when the picker was confirmed. Cancel
			// leaves e.Text unchanged.
			if (Controller.EditSubdirectoryList(ref dirs))
				e.Text = dirs == null ? null : string.Join(";", dirs);
		}
	}
}
