/*
 * Holds one Status message on the tip, defined through PortablePropertyFactory rather than a WPF
 * DependencyProperty registration and null by default; the Status wrapper reads and writes through
 * StatusProperty.
 */
using System.Windows;
using System.Windows.Controls;
using MeldeTia;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.WPF.Basics;

namespace Dravidor.GUI.WPF.Controls.Status
{
	/// <summary>
	/// Interaction logic for StatusOverlayTip.xaml
	/// </summary>
	public partial class StatusOverlayTip : UserControl
	{
		public static readonly StyledProperty<BasicStatusMessage> StatusProperty = PortablePropertyFactory<BasicStatusMessage>.Register<StatusOverlayTip>(nameof(Status), null);
		public BasicStatusMessage Status
		{
			get => StatusProperty.GetValue(this);
			set => StatusProperty.SetValue(this, value);
		}

		public StatusOverlayTip()
		{
			InitializeComponent();
		}
	}
}
