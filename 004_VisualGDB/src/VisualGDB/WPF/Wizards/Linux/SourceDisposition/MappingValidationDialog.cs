using System.Windows.Forms;

namespace VisualGDB.WPF.Wizards.Linux.SourceDisposition
{
	/// <summary>
	/// Shown when the test of a folder mapping failed (a temporary file created on one side and
	/// looked for on the other): the log of the test, as StartErrorDialog shows a session's log,
	/// with Ignore, which lets the page go on with the unverified mapping, beside Close.
	/// </summary>
	class MappingValidationDialog : StartErrorDialog
	{
		public MappingValidationDialog(string title, string header, string errorText, string logMarker, string[] logLines, string helpUrl, string[] hints)
			: base(title, header, errorText, logMarker, logLines, helpUrl, hints)
		{
			var ignore = new Button { Text = "Ignore", DialogResult = DialogResult.Ignore, Anchor = AnchorStyles.Right };
			Controls[0].Controls.Add(ignore);
		}
	}
}
