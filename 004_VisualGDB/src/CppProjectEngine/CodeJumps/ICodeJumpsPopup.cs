/*
 * Events a code jumps popup raises for visual parent changes, search start and close requests.
 */
using System;
using System.Windows;

namespace CppProjectEngine.CodeJumps
{
	public interface ICodeJumpsPopup
	{
		event Action<DependencyObject> VisualParentChanged;
		event Action SearchStarting;
		event Action RequestClosePopup;
	}
}
