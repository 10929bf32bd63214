/*
 * Edits a list kept as text, through a text box and a button. The button raises EditValue with the
 * current text and writes back whatever text the handlers leave in the event args. Each edit in
 * the box is written by reflection into the source property of the binding on Text, and then the
 * target is refreshed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace Dravidor.GUI.WPF.FilesAndLists
{
	/// <summary>
	/// Interaction logic for BasicListEditor.xaml
	/// </summary>
	public partial class BasicListEditor : UserControl
	{
		public BasicListEditor()
		{
			InitializeComponent();
		}

		public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(BasicListEditor), new PropertyMetadata(false));
		public bool IsReadOnly { get { return (bool)GetValue(IsReadOnlyProperty); } set { SetValue(IsReadOnlyProperty, value); } }

		public static readonly DependencyProperty TextProperty =
		   DependencyProperty.Register("Text", typeof(string), typeof(BasicListEditor), new PropertyMetadata(TextChanged));

		/// <summary>
		/// Reads and writes the inner text box directly rather than the dependency property;
		/// TextChanged copies bound values into the box.
		/// </summary>
		public string Text
		{
			get => txt.Text;
			set => txt.Text = value;
		}

		private static void TextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			(d as BasicListEditor).txt.Text = e.NewValue?.ToString();
		}

		/// <summary>
		/// With no handler attached, the text is written back unchanged.
		/// </summary>
		private void Button_Click(object sender, RoutedEventArgs e)
		{
			var ev = new Portable.FilesAndLists.EditListEventArgs();
			ev.Text = Text;
			EditValue?.Invoke(this, ev);
			Text = ev.Text;
		}

		public event EventHandler<Portable.FilesAndLists.EditListEventArgs> EditValue;

		private void txt_TextChanged(object sender, TextChangedEventArgs e)
		{
			var bex = GetBindingExpression(TextProperty);
			if (bex != null)
			{
				try
				{
					var d = bex.DataItem;
					// The path string is looked up as a single property name on the data item, so
					// a dotted path finds no property; any exception here is ignored.
					d.GetType().GetProperty(bex.ParentBinding.Path.Path).SetValue(d, txt.Text, null);
					// Pulls the source value back into TextProperty, which reaches the box through
					// TextChanged if it differs.
					bex.UpdateTarget();
				}
				catch
				{
				}
			}
		}
	}
}
