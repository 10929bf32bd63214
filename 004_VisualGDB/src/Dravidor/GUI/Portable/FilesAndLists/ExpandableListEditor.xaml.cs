/*
 * A WPF control that edits a list of strings two ways: as one separator-joined Text value, or,
 * when expanded, as an item list with add, remove, edit, reorder and drag-and-drop. Text and Array
 * are kept in step inside OnPropertyChanged, and the _OriginalTextUpdateInProgress flag stops each
 * update from echoing back. Expanding, or changing Text or Array while expanded, replaces
 * Model.ListEditingModel with a fresh ExpandableListEditingModel. That model reports edits through
 * UpdateText, rewrites paths through TransformPath and asks for custom items through
 * DoCreateCustomItem. The UI event handlers only forward to that model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Tools;
using Dravidor.GUI.Portable.SmartTextEditors;
using Dravidor.GUI.WPF.FilesAndLists;
using System.ComponentModel;
using Dravidor.ObjectSystem.Keyboard;

namespace Dravidor.GUI.Portable.FilesAndLists
{
	public partial class ExpandableListEditor : UserControl
	{
		public static readonly StyledProperty<string> TextProperty = PortablePropertyFactory<string>.Register<ExpandableListEditor>(nameof(Text), null, PortablePropertyFlags.IsTwoWay);
		public static readonly StyledProperty<string> InitialDirectoryProperty = PortablePropertyFactory<string>.Register<ExpandableListEditor>(nameof(InitialDirectory), null);
		public static readonly StyledProperty<ArrayWrapper> ArrayProperty = PortablePropertyFactory<ArrayWrapper>.Register<ExpandableListEditor>(nameof(Array), null, PortablePropertyFlags.IsTwoWay);
		public static readonly StyledProperty<string> FSAccessorKeyProperty = PortablePropertyFactory<string>.Register<ExpandableListEditor>(nameof(FSAccessorKey), ModelTransformerKeys.DefaultFSAccessor);
		public static readonly StyledProperty<VerticalAlignment> VerticalTextBoxAlignmentProperty = PortablePropertyFactory<VerticalAlignment>.Register<ExpandableListEditor>(nameof(VerticalTextBoxAlignment), System.Windows.VerticalAlignment.Center);
		public static readonly StyledProperty<AutoPathTransformationTypes> AllowedPathTransformationsProperty = PortablePropertyFactory<AutoPathTransformationTypes>.Register<ExpandableListEditor>(nameof(AllowedPathTransformations), AutoPathTransformationTypes.SubstituteVariables);
		public static readonly StyledProperty<bool?> EnableCompletionPopupsProperty = PortablePropertyFactory<bool?>.Register<ExpandableListEditor>(nameof(EnableCompletionPopups), null);
		public static readonly StyledProperty<bool> IsExpandedProperty = PortablePropertyFactory<bool>.Register<ExpandableListEditor>(nameof(IsExpanded), false);
		public static readonly StyledProperty<bool> ShowReorderingButtonsProperty = PortablePropertyFactory<bool>.Register<ExpandableListEditor>(nameof(ShowReorderingButtons), true);
		public static readonly StyledProperty<string> PathTransformerKeyProperty = PortablePropertyFactory<string>.Register<ExpandableListEditor>(nameof(PathTransformerKey), ModelTransformerKeys.DefaultPathTransformer);
		public static readonly StyledProperty<char> SeparatorProperty = PortablePropertyFactory<char>.Register<ExpandableListEditor>(nameof(Separator), ';');
		/// <summary>
		/// An inherited attached limit with a default of double.MaxValue; when its value reaches
		/// this control, OnPropertyChanged copies it into MaxHeight.
		/// </summary>
		public static readonly DependencyProperty HeightLimitProperty = DependencyProperty.RegisterAttached("HeightLimit", typeof(double), typeof(Control), new FrameworkPropertyMetadata(double.MaxValue, FrameworkPropertyMetadataOptions.Inherits));

		public static void SetHeightLimit(DependencyObject element, double value) => element.SetValue(HeightLimitProperty, value);
		public static double GetHeightLimit(DependencyObject element) => (double)element.GetValue(HeightLimitProperty);

		public ModelImpl Model { get; }

		/// <summary>
		/// Holds the list-editing model that the expanded view binds to, and rebuilds it from the
		/// owner's current Array, Text or an explicit array.
		/// </summary>
		public class ModelImpl : ObservableBase
		{
			private readonly ExpandableListEditor _Owner;
			ExpandableListEditingModel _ListEditingModel;

			public ExpandableListEditingModel ListEditingModel
			{
				get => _ListEditingModel;
				// Each rebuild replaces the whole model, so the change notification is what makes
				// bound views switch to the new instance.
				private set
				{
					_ListEditingModel = value;
					OnPropertyChanged(nameof(ListEditingModel));
				}
			}

			public ModelImpl(ExpandableListEditor owner)
			{
				_Owner = owner;
			}

			public void OnExpanded() => ListEditingModel = new ExpandableListEditingModel(Unwrap(_Owner.Array), _Owner.Type, _Owner.Separator, _Owner.UpdateText, _Owner.TransformPath, _Owner.DoCreateCustomItem);
			/// <summary>
			/// An empty or null string gives an empty list, not one empty item; "a;b" with ';'
			/// gives two items.
			/// </summary>
			public void RebuildFromText(string s) => ListEditingModel = new ExpandableListEditingModel(string.IsNullOrEmpty(s) ? new string[0] : s.Split(_Owner.Separator), _Owner.Type, _Owner.Separator, _Owner.UpdateText, _Owner.TransformPath, _Owner.DoCreateCustomItem);
			public void RebuildFromArray(string[] arr) => ListEditingModel = new ExpandableListEditingModel(arr, _Owner.Type, _Owner.Separator, _Owner.UpdateText, _Owner.TransformPath, _Owner.DoCreateCustomItem);
		}

		private static string[] Unwrap(ArrayWrapper wrapper)
		{
			if (wrapper == null)
				return null;
			return wrapper.Data;
		}


		public ExpandableListEditor()
		{
			// Model must exist before InitializeComponent, because property values set from XAML
			// during initialization reach OnPropertyChanged, which calls into Model.
			Model = new ModelImpl(this);
			InitializeComponent();
		}

		public event EventHandler TextChanged;

		public string Text
		{
			get => TextProperty.GetValue(this);
			set => TextProperty.SetValue(this, value);
		}

		public string InitialDirectory
		{
			get => InitialDirectoryProperty.GetValue(this);
			set => InitialDirectoryProperty.SetValue(this, value);
		}

		public ArrayWrapper Array
		{
			get => ArrayProperty.GetValue(this);
			set => ArrayProperty.SetValue(this, value);
		}

		public string FSAccessorKey
		{
			get => FSAccessorKeyProperty.GetValue(this);
			set => FSAccessorKeyProperty.SetValue(this, value);
		}

		public VerticalAlignment VerticalTextBoxAlignment
		{
			get => VerticalTextBoxAlignmentProperty.GetValue(this);
			set => VerticalTextBoxAlignmentProperty.SetValue(this, value);
		}

		public AutoPathTransformationTypes AllowedPathTransformations
		{
			get => AllowedPathTransformationsProperty.GetValue(this);
			set => AllowedPathTransformationsProperty.SetValue(this, value);
		}

		public bool? EnableCompletionPopups
		{
			get => EnableCompletionPopupsProperty.GetValue(this);
			set => EnableCompletionPopupsProperty.SetValue(this, value);
		}

		public bool IsExpanded
		{
			get => IsExpandedProperty.GetValue(this);
			set => IsExpandedProperty.SetValue(this, value);
		}

		public bool ShowReorderingButtons
		{
			get => ShowReorderingButtonsProperty.GetValue(this);
			set => ShowReorderingButtonsProperty.SetValue(this, value);
		}

		public string PathTransformerKey
		{
			get => PathTransformerKeyProperty.GetValue(this);
			set => PathTransformerKeyProperty.SetValue(this, value);
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// Only a change to true builds a model; collapsing leaves the last model in place.
			if (IsExpandedProperty.MatchesProperty(e.Property) && e.NewValue is bool && (bool)e.NewValue)
				Model.OnExpanded();
			else if (TextProperty.MatchesProperty(e.Property) && (e.NewValue ?? "") is string s && !_OriginalTextUpdateInProgress)
			{
				// A null Text is treated as "" by the pattern above, so clearing Text still takes
				// this branch.
				if (IsExpanded)
					Model.RebuildFromText(s);
				try
				{
					// The flag is raised before Array is written, so the Array change this causes
					// is ignored here instead of writing Text back.
					_OriginalTextUpdateInProgress = true;
					// An empty Text maps to a null array, not an empty one; "a;b" with Separator
					// ';' gives {"a","b"}.
					var sa = string.IsNullOrEmpty(s) ? null : s.Split(Separator);
					// When Array is bound, the value is pushed through the binding first; only if
					// that Set returns false is the property assigned directly, which keeps the
					// binding from being replaced.
					if (!ArraysEqual(Unwrap(Array), sa) && !new ParsedBinding(this.GetBindingExpression(ArrayProperty.WPFProperty), null).Set(sa))
						Array = new ArrayWrapper(sa);
					TextChanged?.Invoke(this, EventArgs.Empty);
				}
				finally
				{
					_OriginalTextUpdateInProgress = false;
				}
			}
			else if (ArrayProperty.MatchesProperty(e.Property) && ExtractStringArray(e.NewValue) is string[] arr && !_OriginalTextUpdateInProgress)
			{
				if (IsExpanded)
					Model.RebuildFromArray(arr);
				try
				{
					_OriginalTextUpdateInProgress = true;
					// {"a","b"} joins to "a;b", and an empty array joins to "".
					var txt = string.Join(Separator.ToString(), arr);
					if (Text != txt && !new ParsedBinding(this.GetBindingExpression(TextProperty.WPFProperty), null).Set(txt))
						Text = txt;
					TextChanged?.Invoke(this, EventArgs.Empty);
				}
				finally
				{
					_OriginalTextUpdateInProgress = false;
				}
			}
			else if (HeightLimitProperty == e.Property && e.NewValue is double dbl)
				MaxHeight = dbl;
		}

		/// <summary>
		/// True while this control is writing Text or Array itself, so the resulting
		/// property-change callbacks do not start another round of syncing.
		/// </summary>
		bool _OriginalTextUpdateInProgress;

		/// <summary>
		/// Gives CreateCustomItem handlers the raw string and list; the result is null when no
		/// handler sets CreatedItem.
		/// </summary>
		ExpandableListEditingModel.Item.CustomItemBase DoCreateCustomItem(string arg, ExpandableListEditingModel ctx)
		{
			var a = new CreateCustomItemEventArgs { String = arg, ListContext = ctx };
			CreateCustomItem?.Invoke(this, a);
			return a.CreatedItem;
		}

		private string[] ExtractStringArray(object val)
		{
			if (val is string[] sa)
				return sa;
			else if (val is ArrayWrapper aw)
				return aw.Data;
			else
				return null;
		}

		/// <summary>
		/// The transformer and the file-system accessor are looked up as resources by key. If no
		/// transformer is found, the path comes back unchanged. isRelative true asks for
		/// absolute-to-relative.
		/// </summary>
		string TransformPath(string arg1, bool isRelative)
		{
			var accessor = this.TryFindResource(PathTransformerKey) as IPathTransformer;
			var args = new RebasePathEventArgs { Accessor = this.TryFindResource(FSAccessorKey) as IFSAccessor, Direction = isRelative ? RelativePathTransformDirection.AbsoluteToRelative : RelativePathTransformDirection.RelativeToAbsolute, Path = arg1 };
			accessor?.RebasePath(args);
			return args.Path;
		}

		/// <summary>
		/// Two nulls count as equal, a null and a non-null array do not, and items are compared
		/// with string equality, which is ordinal and case-sensitive.
		/// </summary>
		private static bool ArraysEqual(string[] arr1, string[] arr2)
		{
			if (arr1 == null && arr2 == null)
				return true;
			if (arr1 == null || arr2 == null)
				return false;
			if (arr1.Length != arr2.Length)
				return false;
			for (int i = 0; i < arr2.Length; i++)
				if (arr1[i] != arr2[i])
					return false;
			return true;
		}

		/// <summary>
		/// Called by the list model after each edit. It writes the joined text, then the array,
		/// preferring their bindings, with the flag set so neither write triggers a rebuild of the
		/// model being edited.
		/// </summary>
		void UpdateText(string[] array)
		{
			try
			{
				_OriginalTextUpdateInProgress = true;
				// Null and empty arrays both become "", so Text never ends with a dangling
				// separator.
				var s = (array == null || array.Length == 0) ? "" : string.Join(Separator.ToString(), array);
				if (Text != s && !new ParsedBinding(this.GetBindingExpression(TextProperty.WPFProperty), null).Set(s))
					Text = s;
				if (!ArraysEqual(Unwrap(Array), array) && !new ParsedBinding(this.GetBindingExpression(ArrayProperty.WPFProperty), null).Set(array))
					Array = new ArrayWrapper(array);
			}
			catch
			{
			}
			finally
			{
				// Cleared in finally, so a failed write cannot leave syncing switched off for
				// good.
				_OriginalTextUpdateInProgress = false;
			}
		}

		/// <summary>
		/// Filled by CreateCustomItem handlers: String and ListContext are inputs, and CreatedItem
		/// is the handler's result.
		/// </summary>
		public class CreateCustomItemEventArgs : EventArgs
		{
			public string String;
			public ExpandableListEditingModel.Item.CustomItemBase CreatedItem;
			public ExpandableListEditingModel ListContext;
		}

		public event EventHandler<CreateCustomItemEventArgs> CreateCustomItem;
		public DataTemplate CustomItemTemplate { get; set; }


		/// <summary>
		/// Read only when a list model is built, so changing it takes effect on the next expand or
		/// rebuild.
		/// </summary>
		public ListType Type { get; set; }

		public char Separator { get => SeparatorProperty.GetValue(this); set => SeparatorProperty.SetValue(this, value); }

		/// <summary>
		/// The converter lets XAML or bindings supply any IEnumerable&lt;string&gt; where an
		/// ArrayWrapper is expected.
		/// </summary>
		[TypeConverter(typeof(ArrayWrapperConverter))]
		public class ArrayWrapper
		{
			public readonly string[] Data;
			public ArrayWrapper(string[] data)
			{
				Data = data;
			}
		}

		public class ArrayWrapperConverter : TypeConverter
		{
			public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
			{
				// string[] and List<string> qualify; a plain string does not, since it is
				// IEnumerable<char>.
				if (typeof(IEnumerable<string>).IsAssignableFrom(sourceType))
					return true;
				return false;
			}

			public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
			{
				if (destinationType == typeof(string[]))
					return true;
				return false;
			}

			public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
			{
				var e = value as IEnumerable<string>;
				if (e == null)
					return null;
				return new ArrayWrapper(e.ToArray());
			}

			public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
			{
				var aw = value as ArrayWrapper;
				if (aw == null)
					return null;
				if (destinationType == typeof(string[]))
					return aw.Data;
				return null;
			}
		}

		/// <summary>
		/// Null until the control is first expanded or rebuilt, which is why every handler below
		/// uses ?. and does nothing before then.
		/// </summary>
		private ExpandableListEditingModel List => Model.ListEditingModel;

		void Add_Click(object sender, RoutedEventArgs e) => List?.Add();
		void Remove_Click(object sender, RoutedEventArgs e) => List?.RemoveSelection();
		void Edit_Click(object sender, RoutedEventArgs e) => List?.EditSelection();
		void Up_Click(object sender, RoutedEventArgs e) => List?.MoveSelection(true);
		void Down_Click(object sender, RoutedEventArgs e) => List?.MoveSelection(false);
		void list_SelectionChanged(object sender, SelectionChangedEventArgs e) => List?.UpdateSelection(list.SelectedItems, e.RemovedItems);

		private void list_MouseDoubleClick(object sender, MouseButtonEventArgs e) => ((e.OriginalSource as FrameworkElement)?.DataContext as ExpandableListEditingModel.Item)?.OnDoubleClick();

		private void TextBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
				if ((sender as TextBox)?.DataContext is ExpandableListEditingModel.Item item)
					item.IsEditing = false;
		}

		private void list_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Delete)
				List?.RemoveSelection();
		}

		Point _MouseDownPos;
		System.Windows.Input.MouseButtonEventArgs _MouseDownEvent;

		private void list_MouseMove(object sender, MouseEventArgs e)
		{
			// A drag starts only after the left button has moved more than 5 pixels from where it
			// was pressed; squared distances are compared, so 25 is the threshold. Example: a move
			// of (3,4) is exactly 25 and does not start one.
			if (e.IsLeftButtonDown(this) && sender is ListBox lb && lb.SelectedItems.Count > 0 && (GUITools.DistanceSquare(_MouseDownPos, e.GetPosition(list)) > (5 * 5)))
			{
				// Comparing with false also skips the drag when there is no model, and no drag
				// starts while an item is being edited.
				if (List?.IsEditingAnyElements() == false)
					PortableDragDrop.DoDragDrop(lb, _MouseDownEvent, "", DragDropEffects.Move, null);
			}
		}

		private static bool IsMouseOverTarget(System.Windows.Media.Visual target, Point point) => VisualTreeHelper.GetDescendantBounds(target).Contains(point);

		/// <summary>
		/// Returns the index of the item under the drop point. Items whose container has not been
		/// generated give null from ContainerFromIndex and are skipped.
		/// </summary>
		int? IndexFromPoint(DragEventArgs e)
		{
			for (int i = 0; i < list.Items.Count; i++)
			{
				if (list.ItemContainerGenerator.ContainerFromIndex(i) is ListBoxItem lbi && IsMouseOverTarget(lbi, e.GetPosition(lbi)))
					return i;
			}

			return null;
		}

		void list_Drop(object sender, DragEventArgs e)
		{
			// Only drops that started in this same list are handled, so this is reordering, not an
			// import from elsewhere.
			if (e.GetPortableSource() == list)
			{
				// A drop below every item, or on no item, moves the selection to the end.
				var idx = IndexFromPoint(e) ?? list.Items.Count;
				List?.MoveItems(list.SelectedItems, idx);
			}
		}

		private void list_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (e.IsLeftButtonDown(this))
			{
				_MouseDownPos = e.GetPosition(list);
				// The press event is kept because the drag started later in list_MouseMove needs
				// it.
				_MouseDownEvent = e;
			}
		}

		void txtMain_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				// Handled stops Return from reaching the text box or the list, so it only ends
				// editing.
				e.Handled = true;
				if ((sender as FrameworkElement)?.DataContext is ExpandableListEditingModel.Item item)
					item.IsEditing = false;
			}
		}

		private void Selector_PreviewEditKeyDown(object sender, PreviewEditKeyEventArgs e)
		{
			if (e.Key == PortableKeyCode.Enter)
			{
				e.Handled = true;
				if ((sender as FrameworkElement)?.DataContext is ExpandableListEditingModel.Item item)
					item.IsEditing = false;
			}
		}

		/// <summary>
		/// Edit boxes are created by the item template, so their key handlers are attached on
		/// Loaded and removed on Unloaded to avoid adding the same handler twice when a box is
		/// reloaded.
		/// </summary>
		private void EditTextBox_Loaded(object sender, RoutedEventArgs e)
		{
			if (sender is TextBox tb)
			{
				tb.KeyDown += TextBox_KeyDown;
				tb.AddPreviewKeyDown(txtMain_PreviewKeyDown);
			}
		}

		private void EditTextBox_Unloaded(object sender, RoutedEventArgs e)
		{
			if (sender is TextBox tb)
			{
				tb.KeyDown -= TextBox_KeyDown;
				tb.RemovePreviewKeyDown(txtMain_PreviewKeyDown);
			}
		}

		private void RuleBasedContentPresenter_SelectManualTemplate(object sender, Controls.RuleBased.SelectManualTemplateEventArgs e)
		{
			// Custom items use CustomItemTemplate only if one is set; otherwise the presenter's
			// own template choice stands.
			if (e.Item is IExpandableListEditorCustomItem)
				if (CustomItemTemplate != null)
					e.Template = CustomItemTemplate;
		}
	}
}
