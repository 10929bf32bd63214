namespace Dravidor.GUI.Portable.Services
{
	/// <summary>
	/// A control that knows the GUI service it works with; PortableGUIService.LocateOnce asks it
	/// first for itself and the controls inside it.
	/// </summary>
	public interface IGUIServiceAwareControl
	{
		PortableGUIService Service { get; }
	}
}
