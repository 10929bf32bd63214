using System.Runtime.InteropServices;
using System.Windows;

namespace Dravidor.GUI.Portable.Abstractions
{
	/// <summary>
	/// Text access to the system clipboard on behalf of a control. The clipboard may be held open
	/// by another program; the accessor then yields nothing instead of throwing.
	/// </summary>
	public class PortableClipboardAccessor
	{
		PortableClipboardAccessor()
		{
		}

		/// <summary>
		/// Null when the clipboard cannot be opened now.
		/// </summary>
		public static PortableClipboardAccessor TryCreate(DependencyObject owner)
		{
			try
			{
				Clipboard.ContainsText();
				return new PortableClipboardAccessor();
			}
			catch (ExternalException)
			{
				return null;
			}
		}

		/// <summary>
		/// The text on the clipboard, or null when it holds none or cannot be read.
		/// </summary>
		public string Text
		{
			get
			{
				try
				{
					return Clipboard.ContainsText() ? Clipboard.GetText() : null;
				}
				catch (ExternalException)
				{
					return null;
				}
			}
		}

		/// <summary>
		/// Puts the text on the clipboard; false when the clipboard could not be opened.
		/// </summary>
		public static bool TrySetText(DependencyObject owner, string text)
		{
			try
			{
				Clipboard.SetText(text ?? "");
				return true;
			}
			catch (ExternalException)
			{
				return false;
			}
		}
	}
}
