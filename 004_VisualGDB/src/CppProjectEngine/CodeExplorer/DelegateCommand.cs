using System;
using System.Windows.Input;

namespace CppProjectEngine.CodeExplorer
{
	/// <summary>
	/// A command of a Code Explorer tree node (e.g. loading a node's children on demand): runs the
	/// action with the node it is executed for.
	/// </summary>
	public class DelegateCommand : ICommand
	{
		readonly Action<GridItem> _Action;

		public DelegateCommand(Action<GridItem> action)
		{
			_Action = action;
		}

		public event EventHandler CanExecuteChanged { add { } remove { } }

		public bool CanExecute(object parameter) => true;

		public void Execute(object parameter) => _Action(parameter as GridItem);
	}
}
