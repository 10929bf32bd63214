/*
 * Wraps a WPF control tree for tests, with indexed and direct children, parent access, recursive
 * search, a text dump and a bridge to the control's automation peer.
 */
using MeldeTia;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Windows.Automation.Peers;
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.AutoTests
{
	public interface IWPFControlWrapper
	{
		int ChildrenCount { get; }
		IWPFControlWrapper GetChild(int index);
		/// <summary>
		/// As in peer search, depth is unlimited unless maxLevel is given, and
		/// returnParentOfMatchingObject returns the parent of the matching control.
		/// </summary>
		IWPFControlWrapper FindControlRecursively(WPFControlSearchRequest rq, int maxLevel = int.MaxValue, bool returnParentOfMatchingObject = false);
		string DumpControlTree();
		IWPFControlWrapper[] DirectChildren { get; }
		IWPFControlWrapper Parent { get; }
		IAutomationPeerWrapper GetAutomationPeer();
	}

	/// <summary>
	/// Adds editor access: the full text, and a method that scrolls a character offset into view
	/// and returns a Rect.
	/// </summary>
	public interface IVsEditControlWrapper : IWPFControlWrapper
	{
		string AllText { get; }
		Rect ScrollPositionIntoView(int offset);
		
	}

}
