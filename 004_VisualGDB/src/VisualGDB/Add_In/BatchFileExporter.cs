using System;
using System.IO;
using System.Text;
using ZalmeZa.Commands;

namespace VisualGDB.Add_In
{
	/// <summary>
	/// Writes the command line of a console's program as a Windows batch file that runs it again
	/// the same way: in its working directory, with its environment changes.
	/// </summary>
	public static class BatchFileExporter
	{
		/// <summary>
		/// Without a file name the user picks the file; a cancelled choice writes nothing.
		/// </summary>
		public static void Export(CommandLineAction action, string fileName)
		{
			if (action == null)
				throw new Exception("The selected output has no command line to export");
			if (action.IsRemote)
				throw new Exception("The command runs on " + action.RemoteHost.HostName + " and cannot be exported as a batch file");

			if (fileName == null)
			{
				using (var dlg = new System.Windows.Forms.SaveFileDialog { Title = "Export Batch File", Filter = "Batch files|*.bat" })
				{
					if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
						return;
					fileName = dlg.FileName;
				}
			}

			var text = new StringBuilder();
			text.AppendLine("@echo off");
			if (!string.IsNullOrEmpty(action.WorkingDirectory))
				text.AppendLine("cd /d \"" + action.WorkingDirectory + "\"");
			foreach (var record in action.Environment?.Records ?? new System.Collections.Generic.List<ModifiedEnvirionment.Record>())
				text.AppendLine("set " + record.VariableName + "=" + record.Value);
			text.AppendLine(action.CommandLine);
			File.WriteAllText(fileName, text.ToString());
		}
	}
}
