using System;

namespace Dravidor.GUI.Portable.Dialogs
{
	/// <summary>
	/// Carries the user's answer to an error dialog (retry, ignore, abort, ...) out of the
	/// operation that showed it, up to the code that acts on the answer.
	/// </summary>
	public class DialogException : Exception
	{
		public readonly CommonDialogResult Result;

		public DialogException(CommonDialogResult result, Exception error)
			: base(error?.Message, error)
		{
			Result = result;
		}
	}
}
