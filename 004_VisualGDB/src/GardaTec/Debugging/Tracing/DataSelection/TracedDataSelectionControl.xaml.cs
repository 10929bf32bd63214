/*
 * Hosts the selection of traced data as a WPF control whose Model pairs the traceable model with a
 * node tree. Model is assigned before InitializeComponent, so it already exists while the XAML
 * loads.
 */
using MeldeTia.Tools;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace GardaTec.Debugging.Tracing.DataSelection
{
	/// <summary>
	/// Interaction logic for TracedDataSelectionControl.xaml
	/// </summary>
	public partial class TracedDataSelectionControl : UserControl
	{
		public TracedDataSelectionControl.ModelImpl Model { get; }
		public class ModelImpl : ObservableBase
		{
			public ITraceableModel TraceableModel { get; }
			public NodeStore<TracepointRootNode> Tree { get; } = new NodeStore<TracepointRootNode>();

			public ModelImpl(ITraceableModel model, TracepointRootNode topLevelNode)
			{
				TraceableModel = model;
				// Only the root's sub-items become top-level tree nodes; the root itself is not
				// shown.
				Tree.Nodes.AddRange(topLevelNode.SubItems);
			}
		}

		public TracedDataSelectionControl(ITraceableModel model, TracepointRootNode topLevelNode)
		{
			Model = new ModelImpl(model, topLevelNode);
			InitializeComponent();
		}
	}
}
