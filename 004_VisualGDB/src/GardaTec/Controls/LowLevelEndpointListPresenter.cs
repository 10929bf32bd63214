/*
 * Shows a list of terminal endpoints given through the Endpoints property, and raises
 * EndpointSelected with the endpoint behind the dropdown entry that was clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.CompilerServices;
using System.Windows.Controls.Primitives;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls.Basic;
using Microsoft.Win32;
using System.IO.Ports;
using System.Web;

namespace GardaTec.Controls
{
	public partial class LowLevelEndpointListPresenter : UserControl
	{
		public LowLevelEndpointListPresenter()
		{
			InitializeComponent();
		}

		public static readonly StyledProperty<ITerminalEndpoint[]> EndpointsProperty = PortablePropertyFactory<ITerminalEndpoint[]>.Register<LowLevelEndpointListPresenter>(nameof(Endpoints), null, PortablePropertyFlags.None);
		public ITerminalEndpoint[] Endpoints { get { return EndpointsProperty.GetValue(this); } set { EndpointsProperty.SetValue(this, value); } }

		public event Action<ITerminalEndpoint> EndpointSelected;

		private void DropDown_Click(object sender, RoutedEventArgs e)
		{

			// The clicked control's DataContext is its endpoint item, so a click on a control
			// whose DataContext is not an ITerminalEndpoint raises nothing.
			if (sender is Control c)
				if (c.DataContext is ITerminalEndpoint ep)
				{
					EndpointSelected?.Invoke(ep);
				}
		}
	}
}
