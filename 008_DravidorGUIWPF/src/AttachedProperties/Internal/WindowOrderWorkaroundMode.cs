/*
 * Two modes, with None as the default value 0 and Win32 as 1.
 */
using System.Windows;

namespace Dravidor.GUI.WPF.AttachedProperties.Internal
{
	public enum WindowOrderWorkaroundMode
	{
		None,
		Win32,
	}
}
