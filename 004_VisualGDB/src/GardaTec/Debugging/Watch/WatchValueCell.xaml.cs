/*
 * Shows a watch expression's value in a grid cell with a split button. The main part of the button
 * opens the default preview, and its drop-down lists every available preview. Each selection
 * raises ShowDetailRequested with the chosen preview node. The cell listens to the bound Node's
 * ValidValueLoaded event and moves the handler when Node changes. The first valid value installs a
 * list invalidation workaround, which stays until the property is set to false.
 */
#region Using Directives
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Controls.HyperGrid;
using Dravidor.GUI.Portable.Services;
using GardaTec.Debugging.Watch.Details;
using ZalmeZa.Debugging;
using ZalmeZa.FileFormats.TraceFiles;
using System;
using System.Data;
using System.Windows;
using System.Windows.Interop;
#endregion

namespace GardaTec.Debugging.Watch
{
	/// <summary>
	/// Interaction logic for WatchValueCell.xaml
	/// </summary>
	public partial class WatchValueCell
	{
		public static readonly StyledProperty<double> MaxBaseValueWidthProperty = PortablePropertyFactory<double>.Register<WatchValueCell>(nameof(MaxBaseValueWidth), double.PositiveInfinity, PortablePropertyFlags.None);
		public double MaxBaseValueWidth
		{
			get => MaxBaseValueWidthProperty.GetValue(this);
			set => MaxBaseValueWidthProperty.SetValue(this, value);
		}

		/// <summary>
		/// Non-null exactly while the workaround is installed, and the property reads its state
		/// from this field.
		/// </summary>
		IDisposable _InvalidationWorkaround;
		public bool InstallInvalidationWorkaround
		{
			get => _InvalidationWorkaround != null;
			set
			{
				// Setting the current value again returns early, so the workaround is installed at
				// most once and disposed at most once.
				if (value == InstallInvalidationWorkaround)
					return;

				if (value)
					_InvalidationWorkaround = HyperListBox.InstallInvalidationWorkaround(this);
				else
					ActionDisposable.DisposeAndClear(ref _InvalidationWorkaround);
			}
		}
		readonly System.Windows.Controls.ContextMenu _ContextMenu;
		public static readonly StyledProperty<DebugExpressionNode> NodeProperty = PortablePropertyFactory<DebugExpressionNode>.Register<WatchValueCell>(nameof(Node), null, PortablePropertyFlags.None);
		public DebugExpressionNode Node
		{
			get => NodeProperty.GetValue(this);
			set => NodeProperty.SetValue(this, value);
		}

		public event ArgsEventHandler<WatchValueCell, ShowWatchValueDetailEventArgs> ShowDetailRequested;

		public WatchValueCell()
		{
			InitializeComponent();
			// One context menu is created here and refilled each time the drop-down opens.
			button.DropDown = _ContextMenu = new System.Windows.Controls.ContextMenu();
		}
		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (NodeProperty.MatchesProperty(e.Property))
			{
				// Unhooking the old node stops a node that is no longer shown from touching this
				// cell.
				if (e.OldValue is DebugExpressionNode oldNode)
					oldNode.ValidValueLoaded -= Node_ValidValueLoaded;
				if (e.NewValue is DebugExpressionNode newNode)
					newNode.ValidValueLoaded += Node_ValidValueLoaded;
			}
		}

		void Node_ValidValueLoaded()
		{
			InstallInvalidationWorkaround = true;
		}


		private void SplitButton_Click(object sender, SplitButtonClickedEventArgs e)
		{
			// Exceptions are discarded, as in the drop-down handler, so a failed preview lookup
			// shows nothing.
			try
			{
				var preview = Node.Previews?.DefaultPreview;
				if (preview != null)
					ShowDetail(preview);
			}
			catch
			{
			}
		}

		private void ShowDetail(ExpressionPreviews.DebuggerValueNode wrapper)
		{
			ShowDetailRequested?.Invoke(this, new ShowWatchValueDetailEventArgs(wrapper));
		}

		private void button_DropDownOpening(object sender, DropDownOpeningEventArgs e)
		{
			try
			{

				var previews = Node?.Previews;
				// Each preview entry is mapped through its Command with ShowDetail as the
				// callback.
				if (previews != null)
					PortableGUIService.LocateOnce(this, false).PopulateContextMenu(_ContextMenu, previews.AllPreviews, w => w.Command(ShowDetail), true);
			}
			catch
			{
			}
		}
	}

	public class ShowWatchValueDetailEventArgs : EventArgs
	{
		public readonly ExpressionPreviews.DebuggerValueNode Wrapper;
		public ShowWatchValueDetailEventArgs(ExpressionPreviews.DebuggerValueNode wrapper) => Wrapper = wrapper;
	}
}
