/*
 * Hosts the settings view for a linear graph renderer and keeps the colours it offers in step with
 * the graph theme. The constructor subscribes with CreateSelfDetachingChunkConsumer, and each
 * theme the callback receives replaces SuggestedColors, which becomes null when the theme or its
 * colours are absent.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls;

namespace GardaTec.Graphs
{
	/// <summary>
	/// Interaction logic for LinearGraphRendererConfigurator.xaml
	/// </summary>
	public partial class LinearGraphRendererConfigurator : UserControl
	{
		private IDisposable _ThemeHandle;

		public LinearGraphRenderer Renderer { get; }
		public ModelImpl Model { get; } = new ModelImpl();
		public LinearGraphRendererConfigurator(LinearGraphRenderer renderer)
		{
			Renderer = renderer;
			InitializeComponent();
			_ThemeHandle = this.CreateSelfDetachingChunkConsumer<GraphPresenterTheme>(t => Model.ApplyTheme(t));
		}

		public class ModelImpl : ObservableBase
		{
			public Brush[] SuggestedColors { get; private set; }

			public void ApplyTheme(GraphPresenterTheme theme)
			{
				SuggestedColors = theme?.DefaultColors?.AllColors;
				OnPropertyChanged(nameof(SuggestedColors));
			}
		}
	}
}
