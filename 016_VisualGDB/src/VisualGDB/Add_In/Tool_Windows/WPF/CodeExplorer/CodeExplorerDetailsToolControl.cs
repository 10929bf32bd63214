using System;
using System.Windows.Controls;
using CppProjectEngine.CodeExplorer;
using GalleRio.GUI;

namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
	/// <summary>
	/// The Code Explorer Details window: the details pane of the explorer's active view (the
	/// members, callers and references of the symbol chosen in it). The pane is told when the
	/// window shows or hides it, so that a hidden pane does not compute its nodes.
	/// </summary>
	public class CodeExplorerDetailsToolControl : UserControl, IToolWindowBase
	{
		ICodeExplorerDetailsView _Details;
		bool _Visible = true;

		public ICodeExplorerDetailsView Details
		{
			get => _Details;
			set
			{
				if (_Details == value)
					return;
				_Details?.OnIsVisibleChanged(false);
				_Details = value;
				Content = value;
				_Details?.OnIsVisibleChanged(_Visible);
			}
		}

		public event EventHandler<TitleChangedEventArgs> TitleChanged;

		bool IToolWindowBase.IsEnabled => IsEnabled;

		public void OnToolWindowActivating()
		{
		}

		public void OnWindowDisablingFromArbitraryThread()
		{
		}

		public void OnShownViaMenuCommand()
		{
		}

		public void OnToolWindowClosed()
		{
			OnToolWindowVisibilityChanged(false);
		}

		public void OnToolWindowVisibilityChanged(bool isVisible)
		{
			_Visible = isVisible;
			_Details?.OnIsVisibleChanged(isVisible);
		}

		public void SetLoadInProgressStatus(bool loadInProgress)
		{
		}
	}
}
