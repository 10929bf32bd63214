/*
 * Hosts a memory expression detail and a memory editing controller as two styled properties,
 * settable from markup or code. When the view-in-memory-window button is clicked, it raises
 * HandleCommand with the ViewAsDocument command and the current detail.
 */
#region Using Directives
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Services;
using GardaTec.Debugging.ToolWindows;
using ZalmeZa.Debugging;
using System;
using System.Windows;
#endregion

namespace GardaTec.Debugging.Watch.Details
{
	/// <summary>
	/// Interaction logic for MemoryDetailViewer.xaml
	/// </summary>
	public partial class MemoryDetailViewer
	{
		public static readonly StyledProperty<IMemoryExpressionDetail> DetailProperty = PortablePropertyFactory<IMemoryExpressionDetail>.Register<MemoryDetailViewer>(nameof(Detail), null, PortablePropertyFlags.None);
		public IMemoryExpressionDetail Detail
		{
			get => DetailProperty.GetValue(this);
			set => DetailProperty.SetValue(this, value);
		}

		public event EventHandler<MemoryExpressionDetailViewEventArgs> HandleCommand;

		public MemoryDetailViewer()
		{
			InitializeComponent();
		}

		private void ViewInMemoryWindow_Click(object sender, RoutedEventArgs e)
		{
			// The current Detail is sent as it is, even when null. With no subscriber the click
			// does nothing.
			HandleCommand?.Invoke(this, new MemoryExpressionDetailViewEventArgs(ExpressionDetailViewCommand.ViewAsDocument, Detail));
		}

		/// <summary>
		/// The controller is stored separately from Detail and is not derived from it here.
		/// </summary>
		public static readonly StyledProperty<DebugMemoryEditingController> MemoryControllerProperty = PortablePropertyFactory<DebugMemoryEditingController>.Register<MemoryDetailViewer>(nameof(MemoryController), null, PortablePropertyFlags.None);

		public DebugMemoryEditingController MemoryController
		{
			get => MemoryControllerProperty.GetValue(this);
			set => MemoryControllerProperty.SetValue(this, value);
		}
	}

	/// <summary>
	/// Pairs the command with the detail typed as a memory detail. The same object also reaches the
	/// general Detail field of the base class.
	/// </summary>
	public class MemoryExpressionDetailViewEventArgs : ExpressionDetailViewEventArgs
	{
		public readonly ExpressionDetailViewCommand Command;
		public readonly IMemoryExpressionDetail Detail;
		public MemoryExpressionDetailViewEventArgs(ExpressionDetailViewCommand command, IMemoryExpressionDetail detail) : base(detail)
		{
			Command = command;
			Detail = detail;
		}
	}
}
