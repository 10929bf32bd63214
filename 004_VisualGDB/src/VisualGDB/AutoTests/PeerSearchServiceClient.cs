/*
 * Wraps a WPF automation peer tree for tests. Each wrapper exposes its name, class name, clickable
 * point, parent and children. It can search descendants with an AutomationPeerSearchRequest, dump
 * the tree as text, and invoke a pattern method chosen by interface index and name. Tree items add
 * recursive expansion and item lookup.
 */
using System.Windows.Automation.Peers;
using System.Windows.Media.Media3D;
using System.Windows;
using System.ServiceModel;
using System.Windows.Threading;

namespace VisualGDB.AutoTests
{
	public interface IAutomationPeerWrapper
	{
		string Name { get; }
		string ClassName { get; }
		Point ClickablePoint { get;}
		/// <summary>
		/// maxLevel defaults to int.MaxValue, so search depth is unlimited unless a limit is
		/// passed; returnParent asks for the match's parent instead of the match.
		/// </summary>
		IAutomationPeerWrapper FindChildRecursively(AutomationPeerSearchRequest rq, int maxLevel = int.MaxValue, bool returnParent = false);
		IAutomationPeerWrapper[] GetMatchingDirectChildren(AutomationPeerSearchRequest rq);
		IAutomationPeerWrapper[] DirectChildren { get; }
		IAutomationPeerWrapper Parent { get; }

		string DumpPeerTree();
		void InvokePatternMethod(int ifaceIndex, string ifaceName, string methodName, string args);
	}

	/// <summary>
	/// Extends the peer wrapper for tree items; ExpandRecursively returns a bool reporting its
	/// outcome.
	/// </summary>
	public interface ITreeItemAutomationPeerWrapper : IAutomationPeerWrapper
	{
		bool ExpandRecursively();
		ITreeItemAutomationPeerWrapper LocateItemRecursively(AutomationPeerSearchRequest rq);
	}
}
