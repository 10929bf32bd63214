namespace Dravidor.GUI.Portable.AttachedProperties
{
	/// <summary>
	/// The focusing helper that AdvancedFocusManager attaches to an element (an auto-focuser, a
	/// focus receiver or a focus initiator); disposed when it is replaced.
	/// </summary>
	public interface IFocusingContext
	{
	}
}
