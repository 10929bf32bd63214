/*
 * Asks which executable target's output to embed and which section receives it. The source target
 * defaults to the first listed name. The OK handler keeps the window open until a target is chosen
 * and a non-blank section is entered. Run returns both values, or throws
 * OperationCanceledException when the dialog is not confirmed.
 */
using System;
using System.Linq;
using System.Windows;
using Dravidor.GUI.WPF.Controls.Basic;

namespace VisualGDB.Common_GUI.WPF.Embedded.Classic
{
	/// <summary>
	/// Asks which other executable target's output an embedded target embeds, and into which
	/// section (EmbeddedProjectEditor.EmbedTargetOutput writes them as the FROM_TARGET and SECTION
	/// of an embed_target_output statement).
	/// </summary>
	internal partial class EmbedTargetOutputWindow : Window
	{
		public EmbedTargetOutputWindow(string[] targets, string targetName)
		{
			// With an empty list the preselection is null, which the OK check then rejects. A null
			// array would throw in FirstOrDefault.
			Controller = new ControllerImpl { Targets = targets, TargetName = targetName, SourceTarget = targets.FirstOrDefault() };
			InitializeComponent();
			CommonGUIPreferences.ManageWindowLocation(this, WindowLocationManager.WindowSizeLimits.DefaultSizeLimits, VisualGDB.Common_GUI.Tools.BasicWindowSettings.None);
		}

		public ControllerImpl Controller { get; }

		public struct Result
		{
			public string SourceTarget;
			public string SectionName;
		}

		/// <summary>
		/// The chosen target and section; OperationCanceledException unless the user confirmed.
		/// </summary>
		public static Result Run(string[] targets, string targetName)
		{
			var window = new EmbedTargetOutputWindow(targets, targetName);
			if (!AppHost.ShowDialog(window).GetValueOrDefault())
				throw new OperationCanceledException();
			// The section name is returned exactly as typed, without trimming.
			return new Result { SourceTarget = window.Controller.SourceTarget, SectionName = window.Controller.SectionName };
		}

		public class ControllerImpl : ObservableBase
		{
			string _SourceTarget, _SectionName;

			public string[] Targets { get; set; }
			public string TargetName { get; set; }

			public string SourceTarget
			{
				get { return _SourceTarget; }
				set { _SourceTarget = value; OnPropertyChanged(nameof(SourceTarget)); }
			}

			public string SectionName
			{
				get { return _SectionName; }
				set { _SectionName = value; OnPropertyChanged(nameof(SectionName)); }
			}
		}

		private void OKClicked(object sender, OKCancelBar.CancellableEventArgs e)
		{
			// The source target only needs a null check because it is picked from the list, while
			// the section is free text.
			if (Controller.SourceTarget == null || string.IsNullOrWhiteSpace(Controller.SectionName))
			{
				Dialogs2.ShowError("Please select the target and specify the section");
				e.Cancel = true;
			}
		}
	}
}
