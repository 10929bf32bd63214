using System.Windows;

/// <summary>
/// What the C/C++ language service takes from AppHost.
/// </summary>
public static partial class AppHost
{
	/// <summary>
	/// Host stand-in: the style dictionary of the C/C++ code-sense controls (the completion popup,
	/// the service host's ControlStyleDictionary). No part holds that XAML, so this is an empty
	/// dictionary: the controls keep the styles of the theme they are shown in.
	/// </summary>
	public static ResourceDictionary LoadStyleDictionary() => new ResourceDictionary();
}
