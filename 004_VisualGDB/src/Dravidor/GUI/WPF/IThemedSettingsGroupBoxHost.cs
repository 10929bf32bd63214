namespace Dravidor.GUI.WPF
{
	/// <summary>
	/// Marks a window whose settings are laid out in themed group boxes.
	/// </summary>
	public interface IThemedSettingsGroupBoxHost
	{
	}
}
