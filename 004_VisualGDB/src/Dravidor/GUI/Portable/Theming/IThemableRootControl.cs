namespace Dravidor.GUI.Portable.Theming
{
	/// <summary>
	/// A control that picks its own default style once the theme's dictionaries are merged into it.
	/// </summary>
	public interface IThemableRootControl
	{
		void ApplyDefaultStyle();
	}
}
