/*
 * Shows a plottable expression detail as a graph and forwards a request to open it as a document.
 * The control pushes Detail into its ModelImpl only while it is loaded. On Loaded, and on each
 * Detail change while loaded, the model builds a graph document from the detail. On Unloaded the
 * model receives null, which disposes the previous binding. Mouse and overlay events from the
 * graph presenter go to the overlay helper created alongside the document.
 */
#region Using Directives
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Services;
using GardaTec.Debugging.ToolWindows;
using GardaTec.Graphs;
using ZalmeZa.Debugging;
using System;
using System.Windows;
using System.Windows.Input;
#endregion

namespace GardaTec.Debugging.Watch.Details
{
	/// <summary>
	/// Interaction logic for GraphDetailViewer.xaml
	/// </summary>
	public partial class GraphDetailViewer
	{
		public static readonly StyledProperty<IPlottableExpressionDetail> DetailProperty = PortablePropertyFactory<IPlottableExpressionDetail>.Register<GraphDetailViewer>(nameof(Detail), null, PortablePropertyFlags.None);
		public IPlottableExpressionDetail Detail
		{
			get => DetailProperty.GetValue(this);
			set => DetailProperty.SetValue(this, value);
		}

		public event EventHandler<GraphDetailViewEventArgs> HandleCommand;

		public ModelImpl Model { get; } = new ModelImpl();

		public GraphDetailViewer()
		{
			InitializeComponent();
			// These handlers tie the lifetime of the graph binding to the control's presence in
			// the visual tree.
			Loaded += (s, e) => PropagateDetail(true);
			Unloaded += (s, e) => PropagateDetail(false);
		}


		private void AddToGraphWindow_Click(object sender, RoutedEventArgs e)
		{
			HandleCommand?.Invoke(this, new GraphDetailViewEventArgs(ExpressionDetailViewCommand.ViewAsDocument, Detail));
		}

		private void PropagateDetail(bool active)
		{
			try
			{
				// Any exception thrown by SetDetail is discarded here.
				Model.SetDetail(active ? Detail : null);
			}
			catch
			{
			}
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			// A new Detail is applied only while the control is loaded. Before loading, the Loaded
			// handler picks it up.
			if (DetailProperty.MatchesProperty(e.Property) && IsLoaded)
				PropagateDetail(true);
			base.OnPropertyChanged(e);
		}

		private void GraphDocumentPresenter_UpdateOverlayModels(object sender, UpdateGraphOverlayModelsEventArgs e)
		{
			Model.OverlayHelper?.UpdateOverlayModels(e);
		}

		private void GraphDocumentPresenter_MouseDown(object sender, MouseButtonEventArgs e)
		{
			Model.OverlayHelper?.ProcessMouseDown(e);
		}

		public class ModelImpl : ObservableBase
		{
			private IGraphBinding _DisposableDocument;
			public PlacedGraphDocument Document { get; private set; }
			public ToolWindows.GraphOverlayHelper OverlayHelper { get; private set; }
			public ModelImpl() { }
			public void SetDetail(IPlottableExpressionDetail detail)
			{
				// The previous binding is disposed first, so a model keeps at most one graph
				// document alive.
				ActionDisposable.DisposeAndClear(ref _DisposableDocument);
				if (detail == null)
				{
					Document = null;
					OverlayHelper = null;
				}
				else
				{
					var wrapper = detail.CreateGraphDocument();
					// When the detail produces no document, both properties are cleared and
					// nothing is kept for later disposal.
					if (wrapper?.Document == null)
					{
						Document = null;
						OverlayHelper = null;
						OnPropertyChanged(nameof(Document));
						return;
					}
					Document = new PlacedGraphDocument(wrapper.Document, null);
					OverlayHelper = new ToolWindows.GraphOverlayHelper(wrapper.OverlaysToCopy);
					// The wrapper is kept so the next SetDetail call disposes it.
					_DisposableDocument = wrapper;
				}
				OnPropertyChanged(nameof(Document));
			}
		}
	}

	/// <summary>
	/// Carries the command along with the typed detail. The base class also receives the same
	/// detail as its general Detail field.
	/// </summary>
	public class GraphDetailViewEventArgs : ExpressionDetailViewEventArgs
	{
		public readonly ExpressionDetailViewCommand Command;
		public readonly IPlottableExpressionDetail Detail;
		public GraphDetailViewEventArgs(ExpressionDetailViewCommand command, IPlottableExpressionDetail detail) : base(detail)
		{
			Command = command;
			Detail = detail;
		}
	}
}
