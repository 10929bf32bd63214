using System.Reflection;

public static partial class AppHost
{
	/// <summary>
	/// Makes the GUI service that the program's windows run under in this process (the IDE package
	/// calls it on its main thread before it sets up fonts and themes), unless one exists already.
	/// Null arguments take the program's name, this library and no window icon.
	/// </summary>
	public static void Initialize(string productName, Assembly primaryAssembly, string defaultWindowIconURL)
	{
		if (GUIService == null)
			new Dravidor.GUI.WPF.GUIService(productName ?? "VisualGDB", primaryAssembly ?? typeof(AppHost).Assembly, defaultWindowIconURL);
	}
}
