/*
 * Shows debug expression nodes from an ExpressionCollection in a grid and reports back which nodes
 * were laid out. ModelImpl holds the collection and builds the control. After each grid layout
 * pass, the control sends the presented nodes through ModelImpl.OnNodesPresented to the
 * collection. The context menu is rebuilt around the currently selected node.
 */
using System.Linq;
using System.Windows.Controls;

using Dravidor.GUI.Portable.Common;
using Dravidor.GUI.Portable.Controls.HyperGrid;
using static Dravidor.GUI.Portable.Controls.HyperGrid.HyperListBox;
using Dravidor.GUI.Portable.Controls.Trees;
using Dravidor.GUI.Portable.Services;
using ZalmeZa.Debugging;
using Dravidor.GUI.Portable;

namespace GardaTec.Debugging.Watch
{
	/// <summary>
	/// Interaction logic for LineAttachedExpressionList.xaml
	/// </summary>
	public partial class LineAttachedExpressionList : UserControl
	{
		public ModelImpl Model { get; }

		public LineAttachedExpressionList(ModelImpl model, ExpressionContext context)
		{
			// Assigned before InitializeComponent because gridBox_LayoutPassCompleted dereferences
			// Model.
			Model = model;
			InitializeComponent();
			var contextMenu = new DebugExpressionContextMenuController(context);

			// The cast uses as, so an empty or non-node selection reaches the menu builder as
			// null.
			ContextMenuController.Install(gridBox, m => contextMenu.RebuildContextMenu(m, gridBox.SelectedItem as DebugExpressionNode, PortableGUIService.LocateOnce(this, false), null));
		}

		public class ModelImpl : ObservableBase, IPresentableModel
		{
			private readonly ExpressionCollection _Collection;
			private readonly LineAttachedExpressionList _Control;

			public ModelImpl(ExpressionCollection collection, ExpressionContext context)
			{
				_Control = new LineAttachedExpressionList(this, context);
				_Collection = collection;
			}

			public NodeFilterManager<DebugExpressionNode> Tree => _Collection.Model;
			public object PresentableControl => _Control;

			public event SenderEventHandler2<IPresentableModel> RequestingClose;
			public void OnIsDisplayedChanged(bool displayed)
			{
			}

			internal void OnNodesPresented(DebugExpressionNode[] debugExpressionNodes)
			{
				_Collection.OnNodesPresented(debugExpressionNodes);
			}
		}

		private void gridBox_LayoutPassCompleted(object sender, LayoutPassCompletedEventArgs e)
		{
			// OfType drops presented items that are not DebugExpressionNode instances, including
			// nulls.
			Model.OnNodesPresented(e.PresentedItems.OfType<DebugExpressionNode>().ToArray());
		}
	}
}
