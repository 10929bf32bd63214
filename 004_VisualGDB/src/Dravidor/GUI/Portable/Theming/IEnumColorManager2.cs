namespace Dravidor.GUI.Portable.Theming
{
	/// <summary>
	/// The color manager as handed to views that also read its colors as an IEnumColorManager.
	/// </summary>
	public interface IEnumColorManager2 : IEnumColorManager
	{
	}
}
