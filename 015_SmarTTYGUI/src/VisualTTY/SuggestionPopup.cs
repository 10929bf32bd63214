using System;
using System.Windows.Forms;
using static VisualTTY.VirtualTerminalPopupSummary;

namespace VisualTTY
{
	/// <summary>
	/// One suggestion of the smart terminal's popup: the text to insert (first line), a
	/// description (other lines) and what it stands for (a file or directory, or null).
	/// </summary>
	public class SuggestionPopupEntry
	{
		public string FirstLine;
		public string OtherLines;
		public VirtualTerminalPopupItemIcon SmallIcon;
		public object ActivationHandler;
	}

	/// <summary>
	/// What a popup shows: its entries (null while they are loading, with Hint shown instead),
	/// title and icon, and the screen point of the text it belongs to.
	/// </summary>
	public class SuggestionPopupUpdateEventArgs : EventArgs
	{
		public SuggestionPopupEntry[] Items;
		public string Hint;
		public string Title;
		public VirtualTerminalPopupIcon Icon;
		public System.Windows.Point Point;
		/// <summary>
		/// How far below Point the popup goes when it does not fit above it (the line height).
		/// </summary>
		public double PointBottomOffset;
	}

	/// <summary>
	/// A terminal asks its window for a suggestion popup; the window puts the popup it opened into
	/// PopupController.
	/// </summary>
	public class VirtualTerminalPopupRequestedEventArgs : SuggestionPopupUpdateEventArgs
	{
		public IClosablePopup PopupController;
	}

	/// <summary>
	/// The suggestion popup as the terminal drives it.
	/// </summary>
	public interface IClosablePopup
	{
		bool IsOpen { get; }
		void Close();
		bool TryHandleKeyEvent(KeyEventArgs e);
		void SetFilter(string filter);
		void SetItemList(SuggestionPopupEntry[] items);
		void DisplayException(Exception ex);
		SuggestionPopupEntry GetSelectedItem(bool onlyIfPrefixMatch);
		event Action<SuggestionPopupEntry, Keys> ItemSelected;
	}
}

namespace VisualTTY
{
	/// <summary>
	/// What the smart terminal's popups show about remote things.
	/// </summary>
	public static class VirtualTerminalPopupSummary
	{
		/// <summary>
		/// A remote file or directory that a suggestion stands for.
		/// </summary>
		public class FileOrDirectoryInfo
		{
			public string FullPath;
			public bool IsDirectory;

			public string Name
			{
				get
				{
					string path = FullPath.TrimEnd('/');
					int idx = path.LastIndexOf('/');
					return idx == -1 ? path : path.Substring(idx + 1);
				}
			}
		}
	}
}
