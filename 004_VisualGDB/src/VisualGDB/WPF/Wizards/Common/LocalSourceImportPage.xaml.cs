/*
 * Holds the source root directory and link mode for a source import in a wizard page controller.
 * Setting the directory raises the validity event directly, and validity only requires the
 * directory text to be non-empty. CommitPage additionally requires the directory to exist, but
 * only when the user moves forward.
 */
using System;
using System.IO;
using System.Windows;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.WPF.Wizards.Linux.SourceDisposition;
using VisualGDB.Wizard.Linux;
using VisualGDB.Wizard.Toolchains;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Dialogs;
using MeldeTia.Tools;

namespace VisualGDB.WPF.Wizards.Common
{
	/// <summary>
	/// Interaction logic for LocalSourceImportPage.xaml
	/// </summary>
	internal partial class LocalSourceImportPage : UserControl
	{
		public LocalSourceImportPage()
		{
			InitializeComponent();
			DataContext = Controller = new ControllerImpl(this);
		}

		public ControllerImpl Controller { get; }

		public class ControllerImpl : WizardPageController
		{
			string _SourceRootDirectory;
			SourceImportMode _SourceLinkMode;

			public ControllerImpl(UIElement control) : base(control, "Import Source")
			{
			}

			public string SourceRootDirectory
			{
				get => _SourceRootDirectory;
				set
				{
					_SourceRootDirectory = value;
					OnPropertyChanged(nameof(SourceRootDirectory));
					// Raised here because this controller does not override OnPropertyChanged to
					// do it.
					RaiseInputsValidChangedEvent();
				}
			}

			public SourceImportMode SourceLinkMode
			{
				get => _SourceLinkMode;
				set
				{
					_SourceLinkMode = value;
					OnPropertyChanged(nameof(SourceLinkMode));
				}
			}

			public override string CheckInputsAndReturnErrorIfAny()
			{
				if (SourceRootDirectory.IsNullOrEmpty())
					return "Please select the imported directory.";
				return null;
			}

			private void fsImportRootDir_FilePathChanged(object sender, EventArgs e)
			{
				RaiseInputsValidChangedEvent();
			}

			public override void CommitPage(PageCommitMode commitMode)
			{
				// The existence check is skipped when going back. Throwing here stops the commit
				// before base.CommitPage runs.
				if (commitMode == PageCommitMode.NextPageSelected && !Directory.Exists(SourceRootDirectory))
					throw new Exception(SourceRootDirectory + " does not exist!");
				base.CommitPage(commitMode);
			}
		}
	}
}
