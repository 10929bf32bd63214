/*
 * Ways a control can take focus on load; default(AutoFocusMode) is None (0).
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Dravidor.GUI.WPF.AttachedProperties
{
	public enum AutoFocusMode
	{
		None,
		FocusOnLoad,
		FocusAndSelectAllOnLoad,
	}
}
