namespace CppProjectEngine.Interfaces
{
	/// <summary>
	/// The editor colours that the host hands to the code-sense views (ICppProjectServiceHost.GetTheme):
	/// the IDE's fonts and colours, with which the preprocessor lens colours the tokens it shows.
	/// </summary>
	public struct EditorTheme
	{
		public FontColorTheme Colors;
	}
}
