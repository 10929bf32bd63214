/*
 * Edits a bound collection in a collapsible list with columns; the add and remove handlers change
 * ItemsSource and then refresh a summary line. A growable IList is changed in place, while an
 * array is replaced by a resized copy written back through ParsedBinding.UpdateSource. The host
 * supplies new items through CreateNewItem, may veto removals through GetItemFlags and may set the
 * summary text through ComputeSummaryLine. Expansion, selection and button visibility live in
 * Controller for the XAML to bind to.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using MeldeTia.Tools;
using Dravidor.GUI.WPF.SmartTextEditors;
using Dravidor.GUI.WPF.Basics;

namespace Dravidor.GUI.WPF.FilesAndLists
{
    [ContentProperty("Columns")]
    public partial class ExpandableMulticolumnListEditor : UserControl
    {
        public ControllerImpl Controller { get; } = new ControllerImpl();

        public ExpandableMulticolumnListEditor()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Because the class carries the ContentProperty attribute, columns written as XAML content
        /// go directly into the inner grid view's collection.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public GridViewColumnCollection Columns => gridView.Columns;
        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }

        public Style ListViewStyle { get => (Style)GetValue(ListViewStyleProperty); set => SetValue(ListViewStyleProperty, value); }
        public Style GridViewStyle { get => (Style)GetValue(GridViewStyleProperty); set => SetValue(GridViewStyleProperty, value); }
        public VerticalAlignment VerticalTextBoxAlignment { get => (VerticalAlignment)GetValue(VerticalTextBoxAlignmentProperty); set => SetValue(VerticalTextBoxAlignmentProperty, value); }

        public static readonly DependencyProperty ListViewStyleProperty = DependencyProperty.Register(nameof(ListViewStyle), typeof(Style), typeof(ExpandableMulticolumnListEditor));
        public static readonly DependencyProperty GridViewStyleProperty = DependencyProperty.Register(nameof(GridViewStyle), typeof(Style), typeof(ExpandableMulticolumnListEditor));

        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(ExpandableMulticolumnListEditor));
        /// <summary>
        /// Text boxes are centred vertically unless a value is set.
        /// </summary>
        public static readonly DependencyProperty VerticalTextBoxAlignmentProperty = DependencyProperty.Register(nameof(VerticalTextBoxAlignment), typeof(VerticalAlignment), typeof(ExpandableMulticolumnListEditor), new PropertyMetadata(VerticalAlignment.Center));

        /// <summary>
        /// Setters raise change notifications for the stored value and for any property derived
        /// from it, so bindings on the visibility properties update too.
        /// </summary>
        public class ControllerImpl : NotifyPropertyChangedImpl
        {
            bool _IsExpanded = false;
            bool _ShowReorderingButtons = false;
            string _SummaryLine;

            public bool IsExpanded
            {
                get { return _IsExpanded; }
                set { _IsExpanded = value; OnPropertyChanged(nameof(IsExpanded)); OnPropertyChanged(nameof(ListVisibility)); }
            }
            public Visibility ListVisibility => IsExpanded ? Visibility.Visible : Visibility.Collapsed;
            /// <summary>
            /// Hidden keeps the buttons' layout space when they are off, whereas ListVisibility
            /// uses Collapsed so a folded list takes no space.
            /// </summary>
            public Visibility ReorderingButtonVisibility => ShowReorderingButtons ? Visibility.Visible : Visibility.Hidden;
            public bool ShowReorderingButtons { get => _ShowReorderingButtons; set { _ShowReorderingButtons = value; OnPropertyChanged(nameof(ShowReorderingButtons)); OnPropertyChanged(nameof(ReorderingButtonVisibility)); } }
            public string SummaryLine { get => _SummaryLine; set { _SummaryLine = value; OnPropertyChanged(nameof(SummaryLine)); } }
            public int SelectedIndex { get => _SelectedIndex; set { _SelectedIndex = value; OnPropertyChanged(nameof(SelectedIndex)); } }

            /// <summary>
            /// -1 means no row is selected, in which case Remove_Click does nothing.
            /// </summary>
            int _SelectedIndex = -1;
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            var create = new CreateNewItemEventArgs();
            CreateNewItem?.Invoke(this, create);
            var item = create?.ReturnedItem;
            // A host must handle CreateNewItem and set ReturnedItem; with no handler, or one that
            // leaves it null, adding throws.
            if (item == null)
                throw new Exception("Failed to create a new item");

            var newItemSource = item;
            // Arrays implement IList but are fixed size, so the IsFixedSize test sends them to the
            // array branch below instead of failing on Add.
            if (ItemsSource is IList lst && !lst.IsFixedSize)
            {
                lst.Add(newItemSource);
                Controller.SelectedIndex = lst.Count - 1;
            }
            else if (ItemsSource is Array arr)
            {
                // Example: a 3-element array becomes a 4-element copy of the same element type
                // with the new item at index 3, which is then selected.
                var arrCopy = Array.CreateInstance(arr.GetType().GetElementType(), arr.Length + 1);
                Array.Copy(arr, arrCopy, arr.Length);
                arrCopy.SetValue(newItemSource, arr.Length);
                ParsedBinding.UpdateSource(this, ItemsSourceProperty, arrCopy);
                Controller.SelectedIndex = arrCopy.Length - 1;
            }
            else
            {
                throw new Exception("Don't know how to edit the collection");
            }

            UpdateSummary();
        }

        void UpdateSummary()
        {
            ComputeItemsSummaryEventArgs summaryArgs = new ComputeItemsSummaryEventArgs(ItemsSource);
            ComputeSummaryLine?.Invoke(this, summaryArgs);
            var str = summaryArgs.Summary;
            // A null Summary after the event means no handler supplied one. The fallback counts
            // items by enumerating, so an empty collection gives "(0 items)" and only a null
            // source gives "(empty)".
            if(str == null)
            {
                if (ItemsSource != null)
                    str = $"({ItemsSource.OfType<object>().Count()} items)";
                else
                    str = "(empty)";
            }
            Controller.SummaryLine = str;
        }

        private GetItemFlagsEventArgs ComputeItemFlags(object item)
        {
            var args = new GetItemFlagsEventArgs(item);
            GetItemFlags?.Invoke(this, args);
            return args;
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            if (Controller.SelectedIndex < 0)
                return;
            if (ItemsSource is IList lst && !lst.IsFixedSize)
            {
                // A GetItemFlags handler can veto removal by clearing CanDelete; with no handler
                // the default lets it proceed.
                if (!ComputeItemFlags(lst[Controller.SelectedIndex]).CanDelete)
                    return;

                lst.RemoveAt(Controller.SelectedIndex);
            }
            else if (ItemsSource is Array arr)
            {
                if (!ComputeItemFlags(arr.GetValue(Controller.SelectedIndex)).CanDelete)
                    return;

                var arrCopy = Array.CreateInstance(arr.GetType().GetElementType(), arr.Length - 1);
                // Example: removing index 2 of 5 copies elements 0-1, then elements 3-4 into
                // positions 2-3 of the 4-element copy.
                Array.Copy(arr, 0, arrCopy, 0, Controller.SelectedIndex);
                Array.Copy(arr, Controller.SelectedIndex + 1, arrCopy, Controller.SelectedIndex, arr.Length - Controller.SelectedIndex - 1);
                ParsedBinding.UpdateSource(this, ItemsSourceProperty, arrCopy);
            }
            else
            {
                throw new Exception("Don't know how to edit the collection");
            }

            UpdateSummary();
        }

        public event EventHandler<CreateNewItemEventArgs> CreateNewItem;
        
        public event EventHandler<ComputeItemsSummaryEventArgs> ComputeSummaryLine;

        public event EventHandler<GetItemFlagsEventArgs> GetItemFlags;

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            // Refreshes the summary whenever ItemsSource is set, not only after the add and remove
            // buttons.
            if (e.Property == ItemsSourceProperty)
                UpdateSummary();
            base.OnPropertyChanged(e);
        }

        private void list_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void list_KeyDown(object sender, KeyEventArgs e)
        {
            // The Delete key reuses the remove handler; passing nulls works because it ignores
            // sender and arguments.
            if (e.Key == Key.Delete)
                Remove_Click(null, null);
        }

        private void list_MouseMove(object sender, MouseEventArgs e)
        {
        }

        private void Up_Click(object sender, RoutedEventArgs e)
        {
        }

        private void Down_Click(object sender, RoutedEventArgs e)
        {
        }

        private void list_Drop(object sender, DragEventArgs e)
        {
        }
    }

    public class CreateNewItemEventArgs : EventArgs
    {
        /// <summary>
        /// Must be set by a CreateNewItem handler; the editor throws if it stays null.
        /// </summary>
        public object ReturnedItem;
    }

    public class GetItemFlagsEventArgs : EventArgs
    {
        public object Item;
        public GetItemFlagsEventArgs(object item) { Item = item; }
        /// <summary>
        /// Defaults to true, so items can be removed unless a handler clears it.
        /// </summary>
        public bool CanDelete = true;
    }
    public class ComputeItemsSummaryEventArgs : EventArgs
    {
        public readonly IEnumerable Items;
        /// <summary>
        /// Left null to use the editor's default item-count text.
        /// </summary>
        public string Summary;
        public ComputeItemsSummaryEventArgs(IEnumerable items) { Items = items; }
    }
}
