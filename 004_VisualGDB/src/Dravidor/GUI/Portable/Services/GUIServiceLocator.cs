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

		/// <summary>
		/// Shows the exception through the control's service, or logs it when there is none.
		/// </summary>
		public void ReportException(System.Exception ex) => PortableGUIService.ReportException(_Owner, ex);
	}
}
