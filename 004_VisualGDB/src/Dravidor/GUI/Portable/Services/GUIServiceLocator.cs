using System.Windows;

namespace Dravidor.GUI.Portable.Services
{
	/// <summary>
	/// Finds the GUI service of a control on first use and keeps it. A failed lookup is tried
	/// again on the next call.
	/// </summary>
	public class GUIServiceLocator
	{
		private readonly DependencyObject _Owner;
		private PortableGUIService _Service;

		public GUIServiceLocator(DependencyObject owner)
		{
			_Owner = owner;
		}

		public PortableGUIService ServiceIfKnown => _Service ?? (_Service = PortableGUIService.LocateOnce(_Owner, false));
	}
}
