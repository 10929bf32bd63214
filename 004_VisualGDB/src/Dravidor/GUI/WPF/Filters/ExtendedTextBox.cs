using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Dravidor.GUI.WPF.Filters
{
	/// <summary>
	/// A text box that filters its input by AcceptedFormat: for Folders, characters that cannot
	/// stand in a path are refused when typed or pasted, and a folder dropped on the box puts its
	/// path in the text.
	/// </summary>
	public class ExtendedTextBox : TextBox
	{
		public static readonly DependencyProperty AcceptedFormatProperty = DependencyProperty.Register(nameof(AcceptedFormat), typeof(AcceptedTextFormat), typeof(ExtendedTextBox),
			new PropertyMetadata(AcceptedTextFormat.Text, (d, e) => ((ExtendedTextBox)d).AllowDrop = (AcceptedTextFormat)e.NewValue == AcceptedTextFormat.Folders));

		public AcceptedTextFormat AcceptedFormat
		{
			get => (AcceptedTextFormat)GetValue(AcceptedFormatProperty);
			set => SetValue(AcceptedFormatProperty, value);
		}

		public ExtendedTextBox()
		{
			System.Windows.DataObject.AddPastingHandler(this, OnPasting);
		}

		bool IsAccepted(string text) => AcceptedFormat != AcceptedTextFormat.Folders || text.IndexOfAny(Path.GetInvalidPathChars()) < 0;

		protected override void OnPreviewTextInput(TextCompositionEventArgs e)
		{
			if (!IsAccepted(e.Text))
				e.Handled = true;
			base.OnPreviewTextInput(e);
		}

		void OnPasting(object sender, DataObjectPastingEventArgs e)
		{
			if (e.DataObject.GetData(DataFormats.UnicodeText) is string text && !IsAccepted(text))
				e.CancelCommand();
		}

		string DroppedFolder(DragEventArgs e)
		{
			if (AcceptedFormat != AcceptedTextFormat.Folders)
				return null;
			return (e.Data.GetData(DataFormats.FileDrop) as string[])?.FirstOrDefault(Directory.Exists);
		}

		protected override void OnPreviewDragOver(DragEventArgs e)
		{
			if (DroppedFolder(e) != null)
			{
				e.Effects = DragDropEffects.Copy;
				e.Handled = true;
			}
			base.OnPreviewDragOver(e);
		}

		protected override void OnPreviewDrop(DragEventArgs e)
		{
			string folder = DroppedFolder(e);
			if (folder != null)
			{
				Text = folder;
				e.Handled = true;
			}
			base.OnPreviewDrop(e);
		}
	}
}
