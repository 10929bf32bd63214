using System.Windows;
using System.Windows.Controls;

/// <summary>
/// Shows the compiler flags that the code sense uses for a file (ICFLAGSDisplayer.DisplayFlags of
/// the C/C++ language service), one flag a line, read-only so that they can be copied.
/// </summary>
public class CFLAGSInspectionWindow : Window
{
	public CFLAGSInspectionWindow(string[] flags)
	{
		Title = "Compiler flags";
		Width = 600;
		Height = 400;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		Content = new TextBox
		{
			Text = string.Join("\r\n", flags ?? new string[0]),
			IsReadOnly = true,
			FontFamily = new System.Windows.Media.FontFamily("Consolas"),
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
		};
	}
}
