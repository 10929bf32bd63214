/*
 * A user control that shows a string in the text box txt and lets the host edit it. Values set on
 * the Text dependency property are copied into the box. The button passes the current text to
 * EditValue handlers and keeps whatever they return. Typing writes the text back to the bound
 * source object by reflection.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Dravidor.GUI.WPF.FilesAndLists
{
    public partial class ListEditor : UserControl
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text",
                typeof(string), typeof(ListEditor), new PropertyMetadata(new PropertyChangedCallback(TextChanged)));

        public ListEditor()
        {
            this.InitializeComponent();
        }

        public string Text
        {
            get
            {
                return this.txt.Text;
            }
            set
            {
                this.txt.Text = value;
            }
        }

        /// <summary>
        /// Null stays null; other values are converted with ToString before reaching the box.
        /// </summary>
        private static void TextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            string item = e.NewValue?.ToString();
            (d as ListEditor).txt.Text = item;
        }

        /// <summary>
        /// Handlers may overwrite args.Text. With no subscribers the text is reassigned unchanged.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var args = new EditListEventArgs { Text = this.Text };
            this.EditValue?.Invoke(this, args);
            this.Text = args.Text;
        }

        public event EventHandler<EditListEventArgs> EditValue;

        public class EditListEventArgs : EventArgs
        {
            public string Text;
        }

        /// <summary>
        /// A path with no matching property on the data item throws, and the empty catch swallows
        /// it.
        /// </summary>
        private void txt_TextChanged(object sender, TextChangedEventArgs e)
        {
            var bdata = this.GetBindingExpression(ListEditor.TextProperty);
            if (bdata != null)
            {
                try
                {
                    var obj = bdata.DataItem;
                    obj.GetType().GetProperty(bdata.ParentBinding.Path.Path).SetValue(obj, this.txt.Text, null);

                    bdata.UpdateTarget();
                }
                catch
                {
                }
            }
        }
    }
}
