/*
 * Presents a string expression detail with two actions. One copies the raw preview value to the
 * clipboard, and the other asks the host, through HandleCommand, to show the detail as a document.
 * The file also defines the base event arguments that each typed viewer argument passes its detail
 * to.
 */
#region Using Directives
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Services;
using ZalmeZa.Debugging;
using System;
using System.Windows;
using System.Windows.Controls;
#endregion

namespace GardaTec.Debugging.Watch.Details
{
	/// <summary>
	/// Interaction logic for StringDetailViewer.xaml
	/// </summary>
	public partial class StringDetailViewer
	{
		public static readonly StyledProperty<IStringExpressionDetail> DetailProperty = PortablePropertyFactory<IStringExpressionDetail>.Register<StringDetailViewer>(nameof(Detail), null, PortablePropertyFlags.None);
		public IStringExpressionDetail Detail
		{
			get => DetailProperty.GetValue(this);
			set => DetailProperty.SetValue(this, value);
		}

		public event EventHandler<StringExpressionDetailViewEventArgs> HandleCommand;

		public StringDetailViewer()
		{
			InitializeComponent();
		}

		private void CopyValue_Click(object sender, RoutedEventArgs e)
		{
			// Any errors go through WrapExceptions. Nothing is copied when there is no preview or
			// its raw value is not a string.
			PortableGUIService.WrapExceptions(this, () =>
			{
				if (Detail.Preview?.RawValue is string value)
					PortableClipboardAccessor.TrySetText(this, value);
			});
		}

		private void ViewAsDocument_Click(object sender, RoutedEventArgs e)
		{
			HandleCommand?.Invoke(this, new StringExpressionDetailViewEventArgs(ExpressionDetailViewCommand.ViewAsDocument, Detail));
		}
	}

	public class StringExpressionDetailViewEventArgs : ExpressionDetailViewEventArgs
	{
		public readonly ExpressionDetailViewCommand Command;
		public readonly IStringExpressionDetail Detail;
		public StringExpressionDetailViewEventArgs(ExpressionDetailViewCommand command, IStringExpressionDetail detail) : base(detail)
		{
			Command = command;
			Detail = detail;
		}
	}

	/// <summary>
	/// Base for the typed view arguments, each of which passes its detail here so handlers can read
	/// it without knowing the viewer type.
	/// </summary>
	public class ExpressionDetailViewEventArgs : ExpressionDetailEventArgsBase
	{
		public readonly ExpressionDetail Detail;
		public ExpressionDetailViewEventArgs(ExpressionDetail detail) => Detail = detail;
	}
}
