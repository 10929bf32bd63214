/*
 * A user control that holds any content through the InnerContent styled property and raises
 * CloseRequested from its Close_Click handler, leaving what closing means to the subscribers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Abstractions;

namespace Dravidor.GUI.Portable.Controls.Basic
{
	public partial class BarWithCloseButton : UserControl
	{
		public BarWithCloseButton()
		{
			InitializeComponent();
		}
		public static readonly StyledProperty<Object> InnerContentProperty = PortablePropertyFactory<Object>.Register<BarWithCloseButton>(nameof(InnerContent));

		public Object InnerContent
		{
			get => InnerContentProperty.GetValue(this);
			set => InnerContentProperty.SetValue(this, value);
		}

		private void Close_Click(object sender, RoutedEventArgs e)
		{
			// The null-conditional invoke makes a click with no subscribers do nothing.
			CloseRequested?.Invoke(this, EventArgs.Empty);
		}

		public event EventHandler CloseRequested;
	}
}
