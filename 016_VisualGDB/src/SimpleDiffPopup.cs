using System.Windows;
using System.Windows.Controls;
using MeldeTia.Text;
using Dravidor.GUI.Portable.Controls.Specialized;

/// <summary>
/// The popup that the changeset review shows over a changed line: for each line of the run, the
/// old text above the new one, their changed characters colored by the diff brushes.
/// </summary>
public class SimpleDiffPopup : Border
{
	/// <summary>
	/// One changed line: its old and its new text, each as blocks typed by DiffTextKind.
	/// </summary>
	public class DiffLine
	{
		public readonly ColoredTextBlockCollection OldText;
		public readonly ColoredTextBlockCollection NewText;

		public DiffLine(ColoredTextBlockCollection oldText, ColoredTextBlockCollection newText)
		{
			OldText = oldText;
			NewText = newText;
		}
	}

	public SimpleDiffPopup(DiffLine[] lines, ColoredTextBlockBrushes brushes)
	{
		var panel = new StackPanel { Margin = new Thickness(4) };
		foreach (var line in lines)
			panel.Children.Add(new ColoredTextBlockPresenter { Blocks = line.OldText, Brushes = brushes });
		panel.Children.Add(new Separator());
		foreach (var line in lines)
			panel.Children.Add(new ColoredTextBlockPresenter { Blocks = line.NewText, Brushes = brushes });
		Child = panel;
		BorderThickness = new Thickness(1);
		BorderBrush = System.Windows.SystemColors.ActiveBorderBrush;
		Background = System.Windows.SystemColors.InfoBrush;
	}
}
