using System;
using System.Windows.Controls;

namespace Dravidor.GUI.Portable.Services
{
	/// <summary>
	/// Builds the items of context menus that views fill in code.
	/// </summary>
	public class PortableMenuItemFactory
	{
		readonly PortableGUIService _Service;

		public PortableMenuItemFactory(PortableGUIService service)
		{
			_Service = service;
		}

		/// <summary>
		/// An exception thrown by the handler is reported through the GUI service.
		/// </summary>
		public MenuItem CreateSimpleItem(string header, Action onClick)
		{
			var item = new MenuItem { Header = header };
			item.Click += (s, e) => Run(onClick);
			return item;
		}

		/// <summary>
		/// The item shows the state it was created with; the handler is to change the state, and
		/// the menu is rebuilt to show the new one.
		/// </summary>
		public MenuItem CreateCheckableItem(string header, bool isChecked, Action onClick)
		{
			var item = new MenuItem { Header = header, IsCheckable = true, IsChecked = isChecked };
			item.Click += (s, e) => Run(onClick);
			return item;
		}

		public Separator CreateSeparator() => new Separator();

		void Run(Action action)
		{
			try
			{
				action?.Invoke();
			}
			catch (Exception ex)
			{
				_Service.ReportException(ex);
			}
		}
	}
}
