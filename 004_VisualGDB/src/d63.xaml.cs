using System.Windows;

/// <summary>
/// The intro window shown at the first start (/intro).
/// </summary>
public partial class d63 : Window
{
	d63()
	{
		InitializeComponent();
	}

	/// <summary>
	/// Shows the window; dontShowAgain tells whether the user asked not to see it again.
	/// </summary>
	public static void b(ref bool dontShowAgain)
	{
		var wnd = new d63();
		wnd.DontShowAgain.IsChecked = dontShowAgain;
		wnd.ShowDialog();
		dontShowAgain = wnd.DontShowAgain.IsChecked == true;
	}
}
