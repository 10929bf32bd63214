/*
 * Edits an embedded framework's definition through a controller that holds each field as text,
 * with the array fields joined one entry per line. The framework object is changed only after the
 * user confirms: the OK handler first requires an ID and checks that any device filter is a valid
 * regular expression. Run then writes the values back in place, turning blank text into null and
 * splitting the multi-line fields back into arrays.
 */
using System;
using System.Linq;
using System.Windows;
using BSPEngine;
using Dravidor.GUI.WPF.Controls.Basic;

namespace VisualGDB.Common_GUI.WPF.Embedded.Classic
{
	/// <summary>
	/// Edits the definition of a stand-alone framework of a project (the EmbeddedFramework of its
	/// EFP.xml, which EmbeddedProjectEditor.UpdateFrameworkPackage saves afterwards): its name, IDs,
	/// device filter, required frameworks, include directories and macros.
	/// </summary>
	internal partial class CustomizeStandaloneFrameworkWindow : Window
	{
		public CustomizeStandaloneFrameworkWindow(EmbeddedFramework framework, string directory)
		{
			// The controller gets copies of the values, so edits made before a cancel never reach
			// the framework.
			Controller = new ControllerImpl
			{
				Directory = directory,
				UserFriendlyName = framework.UserFriendlyName,
				ID = framework.ID,
				ClassID = framework.ClassID,
				MCUFilterRegex = framework.MCUFilterRegex,
				RequiredFrameworks = JoinLines(framework.RequiredFrameworks),
				IncludeDirectories = JoinLines(framework.AdditionalIncludeDirs),
				PreprocessorMacros = JoinLines(framework.AdditionalPreprocessorMacros),
			};
			InitializeComponent();
			CommonGUIPreferences.ManageWindowLocation(this, WindowLocationManager.WindowSizeLimits.DefaultSizeLimits, VisualGDB.Common_GUI.Tools.BasicWindowSettings.None);
		}

		public ControllerImpl Controller { get; }

		/// <summary>
		/// A null array shows as an empty box. For example, {"A", "B"} becomes "A" and "B" on two
		/// lines.
		/// </summary>
		static string JoinLines(string[] values) => values == null ? "" : string.Join(Environment.NewLine, values);

		static string[] SplitLines(string text)
		{
			// Splitting on both '\r' and '\n' handles any line ending, and blank or
			// whitespace-only lines are dropped. For example, " a\r\n\r\nb " gives {"a", "b"}.
			var lines = (text ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).Where(l => l != "").ToArray();
			// No entries give null, not an empty array, which is the same value JoinLines turns
			// into an empty box.
			return lines.Length == 0 ? null : lines;
		}

		/// <summary>
		/// Whitespace-only text becomes null and any other text is trimmed, so " x " is stored as
		/// "x".
		/// </summary>
		static string NullIfEmpty(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

		/// <summary>
		/// False when the user cancelled (the framework is left as it was); otherwise the framework
		/// holds the user's changes.
		/// </summary>
		public static bool Run(EmbeddedFramework framework, string directory)
		{
			var window = new CustomizeStandaloneFrameworkWindow(framework, directory);
			if (!AppHost.ShowDialog(window).GetValueOrDefault())
				return false;

			var c = window.Controller;
			// The framework is changed in place, so the caller saves the same object it passed in.
			framework.UserFriendlyName = NullIfEmpty(c.UserFriendlyName);
			framework.ID = NullIfEmpty(c.ID);
			framework.ClassID = NullIfEmpty(c.ClassID);
			framework.MCUFilterRegex = NullIfEmpty(c.MCUFilterRegex);
			framework.RequiredFrameworks = SplitLines(c.RequiredFrameworks);
			framework.AdditionalIncludeDirs = SplitLines(c.IncludeDirectories);
			framework.AdditionalPreprocessorMacros = SplitLines(c.PreprocessorMacros);
			return true;
		}

		public class ControllerImpl : ObservableBase
		{
			public string Directory { get; set; }
			public string UserFriendlyName { get; set; }
			public string ID { get; set; }
			public string ClassID { get; set; }
			public string MCUFilterRegex { get; set; }
			public string RequiredFrameworks { get; set; }
			public string IncludeDirectories { get; set; }
			public string PreprocessorMacros { get; set; }
		}

		private void OKClicked(object sender, OKCancelBar.CancellableEventArgs e)
		{
			// The ID is the only required field. The regex check runs only when the ID is present
			// and a filter was entered.
			if (string.IsNullOrWhiteSpace(Controller.ID))
			{
				Dialogs2.ShowError("Please specify the ID of the framework");
				e.Cancel = true;
			}
			else if (!string.IsNullOrWhiteSpace(Controller.MCUFilterRegex))
			{
				try
				{
					// Building the Regex is done only so that an invalid pattern throws
					// ArgumentException. The instance itself is discarded.
					new System.Text.RegularExpressions.Regex(Controller.MCUFilterRegex);
				}
				catch (ArgumentException ex)
				{
					Dialogs2.ShowError("The device filter is not a valid regular expression: " + ex.Message);
					// Cancelling the event keeps the window open so the user can correct the
					// filter.
					e.Cancel = true;
				}
			}
		}
	}
}
