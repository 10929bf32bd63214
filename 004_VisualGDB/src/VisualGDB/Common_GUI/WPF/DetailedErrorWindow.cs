using System;
using Dravidor.GUI.Portable.Dialogs;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// Shows an error with its details (for a failed tool: the command line, the machine, the exit
	/// code, the output and the files it read).
	/// </summary>
	public static class DetailedErrorWindow
	{
		static string GetDetails(Exception ex)
		{
			if (ex is BuildCommandException bce)
				return bce.GetDetailedReport();
			return Dialogs2.GetExceptionText(ex, false);
		}

		public static void Run(Exception ex)
		{
			Dialogs2.ShowError(GetDetails(ex));
		}

		/// <summary>
		/// The error handler of a toolchain test (an <see cref="Dravidor.GUI.Portable.Legacy.ErrorHandler"/>):
		/// shows the error and throws a <see cref="DialogException"/> with the user's choice
		/// (retry, ignore or abort the test). Where nobody can answer, the error is left unhandled
		/// and reaches the caller.
		/// </summary>
		public static void ToolchainExceptionHandler(Exception ex, ref bool handled)
		{
			var service = AppHost.GUIService;
			if (ex == null || service == null || AppHost.ActionRunner?.IsInteractive != true)
				return;
			bool unused = false;
			var result = Dravidor.GUI.Portable.Dialogs.AdvancedMessageBox.Show(service, "The toolchain test failed:\r\n" + GetDetails(ex), "VisualGDB", CommonMessageBoxImageType.Error, null, ref unused,
				CommonDialogResult.Retry, CommonDialogResult.Ignore, CommonDialogResult.Abort);
			throw new DialogException(result ?? CommonDialogResult.Abort, ex);
		}
	}
}
