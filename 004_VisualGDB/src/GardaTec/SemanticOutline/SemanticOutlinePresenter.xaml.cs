/*
 * Code-behind for the outline view. It owns a ModelImpl and hands every change of the Outline
 * styled property to it, then turns UI events into actions on the tree's selected node. Each click
 * and double-click handler catches exceptions and reports them through the GUI service locator.
 * Drag support wraps the outline's scope for the dragged node in a draggable item.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Services;
using GardaTec.Abstractions;
using ZalmeZa.Parsing.SemanticOutline;

namespace GardaTec.SemanticOutline
{

	public partial class SemanticOutlinePresenter : IGUIServiceAwareControl
	{
		public ModelImpl Model { get; }

		public static readonly StyledProperty<string> FilterTipProperty = PortablePropertyFactory<string>.Register<SemanticOutlinePresenter>(nameof(FilterTip));
		public string FilterTip { get { return FilterTipProperty.GetValue(this); } set { FilterTipProperty.SetValue(this, value); } } 

		public static readonly StyledProperty<OutlinePresenter> OutlineProperty = PortablePropertyFactory<OutlinePresenter>.Register<SemanticOutlinePresenter>(nameof(Outline));
		/// <summary>
		/// Set this to enable drag support.
		/// </summary>
		public OutlinePresenter Outline { get { return OutlineProperty.GetValue(this); } set { OutlineProperty.SetValue(this, value); } } 

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// Every new value, null included, re-attaches the model, which unhooks the old
			// presenter.
			if (OutlineProperty.MatchesProperty(e.Property))
				Model.AttachNewOutline(e.NewValue as OutlinePresenter);
		}

		public SemanticOutlinePresenter()
		{
			// The model is created before InitializeComponent, so it already exists while the
			// markup loads.
			Model = new ModelImpl();
			InitializeComponent();
			_Service = new GUIServiceLocator(this);
		}

		GUIServiceLocator _Service;
		PortableGUIService IGUIServiceAwareControl.Service => _Service.ServiceIfKnown;
		
		private void ListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			try
			{
				// With no selected node the handler does nothing.
				Model.Tree.SelectedNode?.GoToLocation();
			}
			catch (Exception ex)
			{
				_Service?.ReportException(ex);
			}
		}

		private void GoToItem_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.Tree.SelectedNode?.GoToLocation();
			}
			catch (Exception ex)
			{
				_Service?.ReportException(ex);
			}
		}

		private void ApproveChanges_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// CompleteChanges is called with false to approve; the revert handler below passes
				// true.
				Model.Tree.SelectedNode?.CompleteChanges(false);
			}
			catch (Exception ex)
			{
				_Service?.ReportException(ex);
			}
		}

		private void RevertChanges_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.Tree.SelectedNode?.CompleteChanges(true);
			}
			catch (Exception ex)
			{
				_Service?.ReportException(ex);
			}
		}

		private void TreeListBox_LocateDraggedItem(object sender, Dravidor.GUI.Portable.Tools.LocateDraggedItemEventArgs e)
		{
			// In every other case e.DraggedItem is left as the drag source set it.
			if (e.OriginalItem is PresentableSemanticOutlineNode outlineNode && outlineNode.InnerNode != null && Outline != null)
			{
				var nodeToDrag = Outline.CreateScope(outlineNode.InnerNode);
				// CreateScope may return null, and then no dragged item is assigned.
				if(nodeToDrag != null)
					e.DraggedItem = new DraggableOutlineItem(nodeToDrag);
			}
		}
	}
}
