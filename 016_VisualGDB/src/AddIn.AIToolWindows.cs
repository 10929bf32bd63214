using System.Windows;
using GardaTec;
using ObroVex.GUI.ToolWindows;
using VisualGDB.Add_In;

partial class AddIn
{
	/// <summary>
	/// The package's host of the AI tool windows (AIEngine.ToolWindowRoot): the session window is
	/// the package's AI Session pane; the regex testing window, which has no pane of its own, opens
	/// as a window beside the IDE, one for the package.
	/// </summary>
	internal class AIToolWindowHost : IAIToolWindowHost
	{
		readonly AddIn _AddIn;
		Window _RegexWindow;
		RegexTestingToolWindow.ModelImpl _RegexModel;

		public AIToolWindowHost(AddIn addIn)
		{
			_AddIn = addIn;
		}

		public object ShowToolWindow(AIToolWindowType type, ToolWindowActivationFlags flags)
		{
			var mode = (flags & ToolWindowActivationFlags.Activate) != 0 ? ToolWindowActivationMode.Explicit : ToolWindowActivationMode.EnsureVisible;
			switch (type)
			{
				case AIToolWindowType.Session:
					return _AddIn.aiSessionWindow?.ActivateWindow(null, mode)?.InnerControl;
				case AIToolWindowType.RegexTesting:
					if (_RegexModel == null)
						_RegexModel = new RegexTestingToolWindow().Model;
					if (_RegexWindow == null)
					{
						_RegexWindow = new Window { Title = _RegexModel.Name, Width = 600, Height = 400, Content = _RegexModel.Control };
						_RegexModel.TitleChanged += (s, e) => _RegexWindow.Title = _RegexModel.Name;
						_RegexWindow.Closed += (s, e) => _RegexWindow = null;
					}
					_RegexWindow.Show();
					if ((flags & ToolWindowActivationFlags.Activate) != 0)
						_RegexWindow.Activate();
					return _RegexModel;
				default:
					return null;
			}
		}
	}
}
