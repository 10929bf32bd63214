using System;
using System.Windows;
using System.Windows.Automation.Peers;

namespace VisualGDB.AutoTests
{
	/// <summary>
	/// What a remote test looks for in the automation peer tree. Fields left null match any peer.
	/// </summary>
	[Serializable]
	public class AutomationPeerSearchRequest
	{
		public AutomationControlType? Type;
		public string Name;
		public string ClassName;

		public bool IsMatch(AutomationPeer peer)
		{
			if (peer == null)
				return false;
			if (Type.HasValue && peer.GetAutomationControlType() != Type.Value)
				return false;
			if (Name != null && peer.GetName() != Name)
				return false;
			if (ClassName != null && peer.GetClassName() != ClassName)
				return false;
			return true;
		}

		public static AutomationPeer GetPeer(DependencyObject control)
		{
			if (control is UIElement element)
				return UIElementAutomationPeer.CreatePeerForElement(element);
			if (control is ContentElement contentElement)
				return ContentElementAutomationPeer.CreatePeerForElement(contentElement);
			return null;
		}
	}
}
