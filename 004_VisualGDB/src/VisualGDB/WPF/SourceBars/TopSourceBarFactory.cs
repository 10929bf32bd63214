using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using CppProjectEngine.Interfaces;

namespace VisualGDB.WPF.SourceBars
{
	/// <summary>
	/// Makes the bar shown above a source file for a top-bar model (ICppProjectServiceHost
	/// .CreateTopSourceBar): the model's text, and for a fix tip (IHighLevelHeaderDiscoveryTip) its
	/// button, which runs the fix.
	/// </summary>
	public static class TopSourceBarFactory
	{
		public static ITopSourceBar CreateTopSourceBar(ITopSourceBarModel model) => new TopSourceBar { DataContext = model };

		class TopSourceBar : DockPanel, ITopSourceBar
		{
			public TopSourceBar()
			{
				LastChildFill = true;
				Background = SystemColors.InfoBrush;

				var button = new Button { Margin = new Thickness(4, 2, 2, 2), Padding = new Thickness(6, 0, 6, 0) };
				button.SetBinding(ContentControl.ContentProperty, new Binding(nameof(IHighLevelHeaderDiscoveryTip.ButtonText)));
				button.Click += (s, e) => (DataContext as IHighLevelHeaderDiscoveryTip)?.Execute();
				SetDock(button, Dock.Right);
				Children.Add(button);

				var text = new TextBlock { Margin = new Thickness(6, 2, 2, 2), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
				text.SetBinding(TextBlock.TextProperty, new Binding(nameof(IHighLevelHeaderDiscoveryTip.Text)));
				Children.Add(text);

				// Only a fix tip has a button; other models show their text alone.
				DataContextChanged += (s, e) => button.Visibility = e.NewValue is IHighLevelHeaderDiscoveryTip ? Visibility.Visible : Visibility.Collapsed;
			}
		}
	}
}
