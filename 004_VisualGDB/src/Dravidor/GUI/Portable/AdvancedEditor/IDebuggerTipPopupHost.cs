using System;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// Where a debugger value tip opens: the control it belongs to, the host that takes the popup
	/// before it opens, and the keys pressed while the host has focus.
	/// </summary>
	public interface IDebuggerTipPopupHost
	{
		FrameworkElement Control { get; }

		void AttachPopup(Popup popup);

		event EventHandler<KeyHandledEventArgs> PreviewPortableKeyboardEvent;
	}
}
