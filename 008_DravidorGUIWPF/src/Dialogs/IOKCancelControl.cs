/*
 * Pairs a hosted WPF control with a controller that supplies the window title and produces the
 * typed result.
 */
using System.Windows;
using System.Windows.Controls;

namespace Dravidor.GUI.WPF.Dialogs
{
	public interface IOKCancelControl<ResultType>
	{
		Control WPFControl { get; }
		ITypedOKCancelController<ResultType> GetController();
	}

	public interface ITypedOKCancelController<ResultType>
	{
		string WindowTitle { get; }
		ResultType Finalize();
	}
}
