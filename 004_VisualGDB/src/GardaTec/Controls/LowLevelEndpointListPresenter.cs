using System;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.CompilerServices;
using System.Windows.Controls.Primitives;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls.Basic;
using ZalmeZa.Services;
using ZalmeZa.ProjectServices;
using GardaTec.Utilities;
using DPIHelper;
using Dravidor.GUI.Portable.Controls.Forms;
using ZalmeZa.Models.BuildDrive;
using Microsoft.Win32;
using ZalmeZa.Services.Drive;
using System.IO.Ports;
using ZalmeZa.Services.DiscoveryDrive;
using ZalmeZa.BuildServices.ToolchainInstaller;
using ZalmeZa.ProjectFiles.Autodetection;
using ZalmeZa.ProjectFiles;
using ZalmeZa.ProjectFiles.ProjectFileFormatSupport;
using System.Web;
using ZalmeZa.ProjectServices.IDE;
using GardaTec.Services;
using GardaTec.Debugging.Snips;
using GardaTec.Documents;
using GardaTec.Controls.HexViewer;

namespace GardaTec.Controls
{
	public partial class LowLevelEndpointListPresenter : UserControl
	{
		public LowLevelEndpointListPresenter()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Defaults to null, which leaves the list empty.
		/// </summary>
		public static readonly StyledProperty<ITerminalEndpoint[]> EndpointsProperty = PortablePropertyFactory<ITerminalEndpoint[]>.Register<LowLevelEndpointListPresenter>(nameof(Endpoints), null, PortablePropertyFlags.None);
		public ITerminalEndpoint[] Endpoints { get { return EndpointsProperty.GetValue(this); } set { EndpointsProperty.SetValue(this, value); } }

		public event Action<ITerminalEndpoint> EndpointSelected;

		/// <summary>
		/// Each HoverButton in the item template has its endpoint as DataContext. A sender with any
		/// other context, or an event with no subscriber, is ignored.
		/// </summary>
		private void DropDown_Click(object sender, RoutedEventArgs e)
		{

			if (sender is Control c)
				if (c.DataContext is ITerminalEndpoint ep)
				{
					EndpointSelected?.Invoke(ep);
				}
		}
	}
}
