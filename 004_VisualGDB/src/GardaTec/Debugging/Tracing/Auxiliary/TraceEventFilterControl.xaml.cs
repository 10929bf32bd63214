/*
 * A filter bar for trace events that exposes a TraceEventScopeController and two tracepoint filter
 * flags as styled properties. Its only click handler asks the controller to create a scope item.
 */
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Abstractions;

namespace GardaTec.Debugging.Tracing.Auxiliary
{
	/// <summary>
	/// Interaction logic for TraceEventFilterControl.xaml
	/// </summary>
	public partial class TraceEventFilterControl : UserControl
	{
		public TraceEventFilterControl()
		{
			InitializeComponent();
		}

		public static readonly StyledProperty<TraceEventScopeController> ScopeControllerProperty = PortablePropertyFactory<TraceEventScopeController>.Register<TraceEventFilterControl>(nameof(ScopeController), null);

		public TraceEventScopeController ScopeController
		{
			get => ScopeControllerProperty.GetValue(this);
			set => ScopeControllerProperty.SetValue(this, value);
		}

		private void ShowEventsAfterCurrent_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Does nothing when no controller is set. Any exception from CreateScopeItem is
				// swallowed, so the click handler itself never throws.
				ScopeController?.CreateScopeItem();
			}
			catch { }
		}

		public static readonly StyledProperty<bool> ShowTracepointFilterProperty = PortablePropertyFactory<bool>.Register<TraceEventFilterControl>(nameof(ShowTracepointFilter), false);

		public bool ShowTracepointFilter
		{
			get => ShowTracepointFilterProperty.GetValue(this);
			set => ShowTracepointFilterProperty.SetValue(this, value);
		}

		/// <summary>
		/// Registered two-way, unlike ShowTracepointFilter, so a binding can receive values written
		/// to it from this control's side.
		/// </summary>
		public static readonly StyledProperty<bool> ShowTracepointsWithEventsOnlyProperty = PortablePropertyFactory<bool>.Register<TraceEventFilterControl>(nameof(ShowTracepointsWithEventsOnly), false, PortablePropertyFlags.IsTwoWay);
		public bool ShowTracepointsWithEventsOnly
		{
			get => ShowTracepointsWithEventsOnlyProperty.GetValue(this);
			set => ShowTracepointsWithEventsOnlyProperty.SetValue(this, value);
		}
	}
}
