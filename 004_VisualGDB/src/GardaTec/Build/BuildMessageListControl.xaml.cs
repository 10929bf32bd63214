/*
 * Code-behind for a list of build messages bound to a PresentableBuildMessageCollection.
 * Double-clicks and context actions become MessageOpened or GoToBuildLogRequested events carrying
 * a MessageEventArgs. Clicking a column header sorts the collection, and selected rows can be
 * copied to the clipboard as an aligned text table. A shared popup shows a message's inclusion or
 * disambiguation stack. The events only report a location, and acting on it is left to
 * subscribers.
 */
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows;
using ZalmeZa.Building;
using System.Collections.Generic;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using System.Linq;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Abstractions;
using System;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.Portable.Controls.Trees;

namespace GardaTec.Build
{
	/// <summary>
	/// Interaction logic for BuildMessageListControl.xaml
	/// </summary>
	public partial class BuildMessageListControl : UserControl
	{
		/// <summary>
		/// Sorting, expand/collapse and Go To Build Log all act on this collection; the header and
		/// expansion handlers do nothing while it is null.
		/// </summary>
		public PresentableBuildMessageCollection Collection { get => CollectionProperty.GetValue(this); set => CollectionProperty.SetValue(this, value); } public static readonly StyledProperty<PresentableBuildMessageCollection> CollectionProperty = PortablePropertyFactory<PresentableBuildMessageCollection>.Register<BuildMessageListControl>(nameof(Collection));
		public FontFamily CodeFont { get => CodeFontProperty.GetValue(this); set => CodeFontProperty.SetValue(this, value); } public static readonly StyledProperty<FontFamily> CodeFontProperty = PortablePropertyFactory<FontFamily>.Register<BuildMessageListControl>(nameof(CodeFont));
		/// <summary>
		/// Registered with a default of true, while the other two properties get no explicit
		/// default.
		/// </summary>
		public bool ShowEntityColumn { get => ShowEntityColumnProperty.GetValue(this); set => ShowEntityColumnProperty.SetValue(this, value); } public static readonly StyledProperty<bool> ShowEntityColumnProperty = PortablePropertyFactory<bool>.Register<BuildMessageListControl>(nameof(ShowEntityColumn), true);

		/// <summary>
		/// Event payload that always holds a LogSource; RelatedMessage is set only when it is built
		/// from a presentable message.
		/// </summary>
		public class MessageEventArgs : EventArgs
		{
			public readonly LogSource LocationRecord;
			public DocumentPath Path => LocationRecord.Path;
			public SourceCoordinates Location => LocationRecord.Location;
			public readonly AttachableBuildMessage RelatedMessage;

			public MessageEventArgs(DocumentPath path, SourceCoordinates location)
			{
				// Builds a LogSource from the path, line and character offset, passing null as its
				// second argument.
				LocationRecord = new LogSource(path,null, location.Line, location.CharOffset);
			}

			/// <summary>
			/// Chains to the single-argument constructor with the message's Location, then keeps
			/// the message's attachable form for subscribers.
			/// </summary>
			public MessageEventArgs(IPresentableBuildMessage message) :this(message.Location)
			{
				RelatedMessage=message.AttachableMessage;
			}

			public MessageEventArgs(LogSource loc) { LocationRecord = loc; }
        }

		public event EventHandler<MessageEventArgs> MessageOpened;
		public event EventHandler<MessageEventArgs> GoToBuildLogRequested;

		public BuildMessageListControl()
		{
			InitializeComponent();
		}

		private void ListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// OriginalSource is the element actually under the mouse, so its DataContext is the
			// row's item; if that is not a presentable message, nothing is raised.
			if ((e.OriginalSource as FrameworkElement)?.DataContext is IPresentableBuildMessage msg)
				MessageOpened?.Invoke(this, new MessageEventArgs(msg));
		}

		private void lvMessages_HeaderClicked(object sender, GridTreeHeaderClickedEventArgs e)
		{
			if (Collection != null)
				switch (e.HeaderText)
				{
					case "Project": Collection?.SortBy(BuildMessageSorters.ByProject); break;
					case "Entity": Collection?.SortBy(BuildMessageSorters.ByEntity); break;
					case "File":
					case "Line": Collection?.SortBy(BuildMessageSorters.ByLine); break;
					case "Description": Collection?.SortBy(BuildMessageSorters.ByDescription); break;
					default: Collection?.SortBy(BuildMessageSorters.BySeverity); break;
				}
		}

		private void GoToBuildLog_Click(object sender, RoutedEventArgs e)
		{
			// Acts only when the selected tree node is a message node, and passes that node itself
			// as the event payload.
			if (Collection.MessageTree.SelectedNode is PresentableBuildMessageCollection.BuildMessageNodeBase node)
				GoToBuildLogRequested?.Invoke(this, new MessageEventArgs(node));
		}

		private void CopyRequested_Click(object sender, RoutedEventArgs e)
		{
			// Each column is padded to the longest of its header and its values, with one space
			// between columns; for example, header "File" (4) and value "main.c" (6) give a width
			// of 6.
			var selections = lvMessages.SelectedItems.OfType<PresentableBuildMessageCollection.BuildMessageNode>().ToArray();
			if (selections.Length == 0)
				return;
			// The header row and column count come from the first selected node, so every
			// selection must yield the same number of columns.
			var columns = selections[0].AsColumns();
			var column_widths = columns.Select(c => c.Header.Length).ToArray();
			var lines = new List<string[]> { columns.Select(c => c.Header).ToArray() };

			foreach (var s in selections)
			{
				var cols = s.AsColumns();
				var ss = new string[cols.Length];
				for (int i = 0; i < cols.Length; i++)
				{
					// Null cell text becomes an empty string so that length checks and padding
					// work.
					ss[i] = cols[i].Text ?? "";
					column_widths[i] = Math.Max(column_widths[i], ss[i].Length);
				}
				lines.Add(ss);
			}

			var sb = new System.Text.StringBuilder();
			foreach (var ss in lines)
			{
				for (int i = 0; i < column_widths.Length; i++)
				{
					if (i > 0)
						sb.Append(" ");
					sb.Append(ss[i].PadRight(column_widths[i]));
				}
				// Each table row, the header included, ends with CRLF.
				sb.Append("\r\n");
			}
			PortableClipboardAccessor.TrySetText(this, sb.ToString());
		}

		private void GoToDetail_Click(object sender, RoutedEventArgs e)
		{
			// The clicked element may be bound to a presentable message, a LogSource or a
			// BuildNote; the last two open only when their location is valid, and anything else is
			// ignored.
			object msg = (sender as FrameworkElement)?.DataContext;
			if (msg is IPresentableBuildMessage pMsg)
				MessageOpened?.Invoke(this, new MessageEventArgs(pMsg));
			else if (msg is LogSource loc && loc.IsValid)
				MessageOpened?.Invoke(this, new MessageEventArgs(loc));
			else if (msg is BuildNote note && note.Location.IsValid)
				MessageOpened?.Invoke(this, new MessageEventArgs(note.Location));
		}


		private void ShowEntityPopup_Click(object sender, RoutedEventArgs e)
		{
			DoShowPopup(sender, false);
		}

		private void ShowInclusionPopup_Click(object sender, RoutedEventArgs e)
		{
			DoShowPopup(sender, true);
		}

		private void DoShowPopup(object sender, bool showInclusionPopup)
		{
			if (sender is FrameworkElement t && t.DataContext is IPresentableBuildMessage msg)
			{
				// The flag picks which stack becomes the popup's data context.
				if (showInclusionPopup) { detailPopup.DataContext = msg.InclusionStack; }
				else { detailPopup.DataContext = msg.DisambiguationStack; }

				// StaysOpen false lets a click outside close the popup; the offsets shift it from
				// its left-of-target placement by the target's actual height and width.
				detailPopup.StaysOpen = false;
				detailPopup.Placement = PlacementMode.Left;
				detailPopup.VerticalOffset = t.GetActualHeight();
				detailPopup.HorizontalOffset = t.GetActualWidth();
				detailPopup.PlacementTarget = t;
				detailPopup.IsOpen = true;
			}
		}

		private void CollapseAll_Click(object sender, RoutedEventArgs e)
		{
			// Goes through PortableGUIService.WrapExceptions; with no collection, the lambda does
			// nothing.
			PortableGUIService.WrapExceptions(this, () => Collection?.ChangeExpansionStateForAll(false));
		}

		private void ExpandAll_Click(object sender, RoutedEventArgs e)
		{
			PortableGUIService.WrapExceptions(this, () => Collection?.ChangeExpansionStateForAll(true));
		}
	}
}
