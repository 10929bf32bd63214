/*
 * Wrappers over Windows Forms message boxes that all use the same caption and differ only in their
 * buttons and icon. The Yes/No helpers return true only when Yes is clicked, so closing the box
 * counts as No.
 */
using System;
using System.Windows.Forms;

namespace SmarTTY.GUI
{
	static class MessageBoxes
	{
		/// <summary>
		/// Shows only the exception's Message, not its type or stack trace.
		/// </summary>
		public static void Exception(Exception ex)
        {
			MessageBox.Show(ex.Message, "SmarTTY", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		internal static bool Ask(string text)
		{
			return 	MessageBox.Show(text, "SmarTTY", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
		}

		internal static void Info(string text)
		{
			MessageBox.Show(text, "SmarTTY", MessageBoxButtons.OK, MessageBoxIcon.Information);
		}

		internal static bool AskWarn(string message)
		{
			return MessageBox.Show(message, "SmarTTY", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
		}
		internal static void Error(string text)
		{
			MessageBox.Show(text, "SmarTTY", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		/// <summary>
		/// Returns the raw DialogResult so callers can tell Cancel apart from No.
		/// </summary>
		internal static DialogResult YesNoCancel(string text)
		{
			return MessageBox.Show(text, "SmarTTY", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
		}
	}
}
