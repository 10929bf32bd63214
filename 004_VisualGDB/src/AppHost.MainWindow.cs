public static partial class AppHost
{
	/// <summary>
	/// The main window of the program (the IDE's in the IDE), which the windows of a vendor tool's
	/// task belong to; null without one.
	/// </summary>
	public static System.Windows.Window MainWindow => System.Windows.Application.Current?.MainWindow;
}
