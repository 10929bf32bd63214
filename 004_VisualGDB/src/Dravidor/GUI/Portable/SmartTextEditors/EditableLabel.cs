/*
 * A WPF user control that shows a text label and swaps it for an edit box when editing starts,
 * writing the edited text back to Text on commit. Double-clicks, single clicks, F2, typed text or
 * paste on the enclosing ListBoxItem or HyperGridBoxItem, and EditOnLoad all lead to BeginEdit.
 * BeginEdit fills Controller.EditText and sets IsEditing, and the Controller's change notification
 * swaps Content between the saved label and an edit box built once from a template. Enter, Escape,
 * arrow keys, lost focus or a committed suggestion from the edit box call EndEdit. EndEdit may
 * commit, raises EditCompleted and then moves focus or selection in the enclosing list.
 */
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls.HyperGrid;
using Dravidor.GUI.Portable.Controls.RuleBased;
using Dravidor.GUI.Portable.FilesAndLists;
using Dravidor.GUI.WPF.FilesAndLists;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.Portable.Tools;
using Dravidor.ObjectSystem.Keyboard;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.SmartTextEditors
{
	public partial class EditableLabel : UserControl
	{
		/// <summary>
		/// Text holds the committed value; edits reach it only on commit, or on every keystroke
		/// when UpdateSourceImmediately is set.
		/// </summary>
		public static readonly StyledProperty<string> TextProperty = PortablePropertyFactory<string>.Register<EditableLabel>(nameof(Text), null, PortablePropertyFlags.IsTwoWay);
		public static readonly StyledProperty<string> AlternateLabelTextProperty = PortablePropertyFactory<string>.Register<EditableLabel>(nameof(AlternateLabelText), null, PortablePropertyFlags.None);
		public static readonly StyledProperty<ConditionalDataTemplateCollection> SuggestionTemplatesProperty = PortablePropertyFactory<ConditionalDataTemplateCollection>.Register<EditableLabel>(nameof(SuggestionTemplates), null, PortablePropertyFlags.None);
		public static readonly StyledProperty<string> CompletionProviderKeyProperty = PortablePropertyFactory<string>.Register<EditableLabel>(nameof(CompletionProviderKey), ModelTransformerKeys.DefaultCompletionProvider, PortablePropertyFlags.None);
		public static readonly StyledProperty<bool> IsEditableProperty = PortablePropertyFactory<bool>.Register<EditableLabel>(nameof(IsEditable), true, PortablePropertyFlags.None);
		public static readonly StyledProperty<System.Windows.FontStyle> LabelFontStyleProperty = PortablePropertyFactory<System.Windows.FontStyle>.Register<EditableLabel>(nameof(LabelFontStyle), System.Windows.FontStyles.Normal, PortablePropertyFlags.None);
		public static readonly StyledProperty<System.Windows.FontWeight> LabelFontWeightProperty = PortablePropertyFactory<System.Windows.FontWeight>.Register<EditableLabel>(nameof(LabelFontWeight), System.Windows.FontWeights.Normal, PortablePropertyFlags.None);
		public static readonly StyledProperty<MeldeTia.Text.ColoredTextBlockCollection> ColoredBlocksProperty = PortablePropertyFactory<MeldeTia.Text.ColoredTextBlockCollection>.Register<EditableLabel>(nameof(ColoredBlocks), null, PortablePropertyFlags.None);
		public static readonly StyledProperty<System.Windows.TextDecorationCollection> LabelDecorationsProperty = PortablePropertyFactory<System.Windows.TextDecorationCollection>.Register<EditableLabel>(nameof(LabelDecorations), null, PortablePropertyFlags.None);
		public static readonly StyledProperty<bool> IsSingleClickEditableProperty = PortablePropertyFactory<bool>.Register<EditableLabel>(nameof(IsSingleClickEditable), false, PortablePropertyFlags.None);
		/// <summary>
		/// Two-way so that resetting it to false after it has started an edit reaches the bound
		/// source.
		/// </summary>
		public static readonly StyledProperty<bool> EditOnLoadProperty = PortablePropertyFactory<bool>.Register<EditableLabel>(nameof(EditOnLoad), false, PortablePropertyFlags.IsTwoWay);
		public static readonly StyledProperty<object> LabelForegroundProperty = PortablePropertyFactory<object>.Register<EditableLabel>(nameof(LabelForeground), null, PortablePropertyFlags.None);

		public bool SuppressListBoxItemFocusRectangle { get; set; } = true;
		public bool CompleteEditOnSuggestionCommits { get; set; } = true;
		public bool GoToNextItemWhenCommittingWithEnter { get; set; } = true;
		public bool StartEditingOnKeyboardEvents { get; set; } = true;

		/// <summary>
		/// Holds the editing state; its IsEditing notification is the only place where Content is
		/// swapped.
		/// </summary>
		public ControllerImpl Controller { get; } = new ControllerImpl();
		public bool EditOnDoubleClicks { get; set; } = true;
		public EditableLabel()
		{
			InitializeComponent();
			Loaded += EditableLabel_Loaded;
			Unloaded += EditableLabel_Unloaded;
			Controller.PropertyChanged += Controller_PropertyChanged;
			FocusVisualStyle = null;
		}

		/// <summary>
		/// On the first IsEditing change, _Label captures whatever Content is then, which is the
		/// label built by InitializeComponent, before it is replaced. The edit box is created once
		/// from the "EditBoxTemplate" resource; if no such resource is found, an exception is
		/// thrown. Later toggles reuse both objects.
		/// </summary>
		private void Controller_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(Controller.IsEditing))
			{
				if (_Label == null)
					_Label = Content;
				if (_Edit == null)
				{
					var template = TryFindResource("EditBoxTemplate") as ControlTemplate ?? throw new Exception("Missing edit box template");
					_Edit = template.LoadContent();
				}

				Content = Controller.IsEditing ? _Edit : _Label;
			}
			else if (e.PropertyName == nameof(Controller.EditText) && UpdateSourceImmediately && Text != Controller.EditText)
				TextProperty.SetValueWithWorkarounds(this, Controller.EditText);
		}

		/// <summary>
		/// Cached label and edit box content, swapped into Content by Controller_PropertyChanged.
		/// </summary>
		object _Label, _Edit;

		/// <summary>
		/// Null means never assigned, so a newly loaded edit box keeps its own setting; the getter
		/// reports false in that case.
		/// </summary>
		bool? _EnableCompletionPopups;
		/// <summary>
		/// Set by EditBox_Loaded and cleared by EditBox_Unloaded, so it is non-null only while the
		/// edit box is loaded.
		/// </summary>
		SmartTextBox _EditBox;
		public bool EnableCompletionPopups
		{
			get => _EnableCompletionPopups ?? default;
			set
			{
				_EnableCompletionPopups = value;
				if (_EditBox != null)
					_EditBox.EnableCompletionPopups = value;
			}
		}
		public string Text { get => TextProperty.GetValue(this); set => TextProperty.SetValue(this, value); }
		public string AlternateLabelText { get => AlternateLabelTextProperty.GetValue(this); set => AlternateLabelTextProperty.SetValue(this, value); }
		public ConditionalDataTemplateCollection SuggestionTemplates { get => SuggestionTemplatesProperty.GetValue(this); set => SuggestionTemplatesProperty.SetValue(this, value); }
		public string CompletionProviderKey { get => CompletionProviderKeyProperty.GetValue(this); set => CompletionProviderKeyProperty.SetValue(this, value); }
		public bool IsEditable { get => IsEditableProperty.GetValue(this); set => IsEditableProperty.SetValue(this, value); }
		public System.Windows.FontStyle LabelFontStyle { get => LabelFontStyleProperty.GetValue(this); set => LabelFontStyleProperty.SetValue(this, value); }
		public System.Windows.FontWeight LabelFontWeight { get => LabelFontWeightProperty.GetValue(this); set => LabelFontWeightProperty.SetValue(this, value); }
		public MeldeTia.Text.ColoredTextBlockCollection ColoredBlocks { get => ColoredBlocksProperty.GetValue(this); set => ColoredBlocksProperty.SetValue(this, value); }
		public System.Windows.TextDecorationCollection LabelDecorations { get => LabelDecorationsProperty.GetValue(this); set => LabelDecorationsProperty.SetValue(this, value); }
		public bool IsSingleClickEditable { get => IsSingleClickEditableProperty.GetValue(this); set => IsSingleClickEditableProperty.SetValue(this, value); }

		/// <summary>
		/// Automatically begins editing and selects all contents when the currently active item by the parent ListBox or HyperGridBox
		/// </summary>
		public bool EditOnF2 { get; set; }
		public bool EditOnLoad { get => EditOnLoadProperty.GetValue(this); set => EditOnLoadProperty.SetValue(this, value); }
		public object LabelForeground { get => LabelForegroundProperty.GetValue(this); set => LabelForegroundProperty.SetValue(this, value); }
		/// <summary>
		/// When true, each EditText change is pushed to Text at once instead of waiting for
		/// EndEdit.
		/// </summary>
		public bool UpdateSourceImmediately { get; set; }

		/// <summary>
		/// A double-click edits at once and is marked handled. A single click is queued at
		/// background priority so it runs after the current mouse handling finishes, and it is not
		/// marked handled. Either way, BeginEdit still refuses unless the parent item is selected.
		/// </summary>
		private void TextBlock_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			if (!IsEnabled)
				return;
			if (e.ClickCount == 2 && EditOnDoubleClicks)
			{
				BeginEdit(null, CaretAction.SelectAll);
				e.Handled = true;
				return;
			}

			if (e.ClickCount == 1 && IsSingleClickEditable)
			{
				new PortableCrossThreadInvoker().InvokeAsync(new Action(BeginDelayedEdit), DispatchPriority.Background);
			}
		}

		private void BeginDelayedEdit()
		{
			BeginEdit(null, CaretAction.SelectAll);
		}

		/// <summary>
		/// The label shows AlternateLabelText when set and otherwise Text; for example, a null
		/// AlternateLabelText with Text "abc" shows "abc". EditOnLoad turning true is acted on here
		/// only once the control is loaded; before that, the Loaded handler takes care of it.
		/// </summary>
		protected override void OnPropertyChanged(System.Windows.DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (TextProperty.MatchesProperty(e.Property) || AlternateLabelTextProperty.MatchesProperty(e.Property))
				Controller.LabelText = AlternateLabelText ?? Text;
			else if (IsLoaded && EditOnLoadProperty.MatchesProperty(e.Property) && (e.NewValue is bool && (bool)e.NewValue))
			{
				BeginEdit(null, CaretAction.SelectAll, true);
				EditOnLoadProperty.SetValueWithWorkarounds(this, false);
			}
			else if (e.Property == ForegroundProperty || LabelForegroundProperty.MatchesProperty(e.Property))
				ApplyForeground();
        }

		/// <summary>
		/// An enum value is looked up as a themed brush. A failed lookup, a null value or any
		/// non-enum value falls back to the control's Foreground.
		/// </summary>
		private void ApplyForeground()
		{
			if (LabelForeground is System.Enum e)
			{
				var key = PortableGUIService.LocateOnce(this, false)?.ThemingEngine?.TryLocateSingleBrush(e);
				if (key != null)
				{
					Controller.LabelForeground = key;
					return;
				}
			}
			Controller.LabelForeground = Foreground;
        }

		/// <summary>
		/// EditOnLoad bypasses the selection check, then is reset so the edit starts only once.
		/// </summary>
		private void EditableLabel_Loaded(object sender, RoutedEventArgs e)
		{
			ProcessAttachedToVisualTree();
			if (EditOnLoad)
			{
				BeginEdit(null, CaretAction.SelectAll, true);
				EditOnLoadProperty.SetValueWithWorkarounds(this, false);
			}
		}

		/// <summary>
		/// Detaches the key and text handlers from the parent item while the control is out of the
		/// tree.
		/// </summary>
		private void EditableLabel_Unloaded(object sender, RoutedEventArgs e)
		{
			SetParentItem(null);
		}

		/// <summary>
		/// Re-resolves the parent item and foreground whenever the control is moved in the visual
		/// tree.
		/// </summary>
		protected override void OnVisualParentChanged(System.Windows.DependencyObject oldParent)
		{
			base.OnVisualParentChanged(oldParent);
			ProcessAttachedToVisualTree();
		}

		/// <summary>
		/// Does nothing for the same item. Otherwise it unhooks the old item before hooking the new
		/// one, so handlers are never attached twice.
		/// </summary>
		private void SetParentItem(System.Windows.UIElement item)
		{
			if (_ParentItem == item)
				return;

			if (_ParentItem != null)
			{
				_ParentItem.TextInput -= new System.Windows.Input.TextCompositionEventHandler(_ParentItem_TextInput);
				_ParentItem.KeyDown -= _ParentItem_KeyDown;
			}
			_ParentItem = item;
			if (_ParentItem != null)
			{
				if (SuppressListBoxItemFocusRectangle)
					if (_ParentItem is System.Windows.FrameworkElement e)
						e.FocusVisualStyle = null;
				_ParentItem.TextInput += new System.Windows.Input.TextCompositionEventHandler(_ParentItem_TextInput);
				_ParentItem.KeyDown += _ParentItem_KeyDown;
			}
		}

		/// <summary>
		/// Uses the first ListBoxItem or HyperGridBoxItem that WalkVisualStack yields. If none is
		/// found, _ParentItem keeps its previous value.
		/// </summary>
		private void ProcessAttachedToVisualTree()
		{
            ApplyForeground();
            foreach (var i in this.WalkVisualStack().OfType<UIElement>())
            {
				if (i is ListBoxItem || i is HyperGridBoxItem)
				{
					SetParentItem(i);
					return;
				}
            }
		}

		System.Windows.UIElement _ParentItem;
		/// <summary>
		/// A DeleteRequested subscriber sets Handled to stop the Delete key from being processed
		/// further.
		/// </summary>
		public class DeleteRequestedEventArgs : EventArgs
		{
			public bool Handled { get; set; }
        }
		public event EventHandler<DeleteRequestedEventArgs> DeleteRequested;
		/// <summary>
		/// Ctrl+V or Ctrl+Insert starts an edit seeded with clipboard text, with the caret at the
		/// end. If no clipboard accessor is created, the text is null and BeginEdit falls back to
		/// Text. The key is marked handled even if BeginEdit then refuses. Delete outside editing
		/// is offered to DeleteRequested and consumed only if a handler sets Handled.
		/// </summary>
		private void _ParentItem_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			if (e.Key == Key.V || e.Key == Key.Insert)
			{
				if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
				{
					if (StartEditingOnKeyboardEvents)
					{
						BeginEdit(PortableClipboardAccessor.TryCreate(this)?.Text, CaretAction.GoToEnd);
						e.Handled = true;
					}
				}
			}

			if (EditOnF2 && e.Key == Key.F2)
			{
				BeginEdit(null, CaretAction.SelectAll);
				e.Handled = true;
			}
			if (e.Key == Key.Delete && !Controller.IsEditing)
			{
				var args = new DeleteRequestedEventArgs();
				DeleteRequested?.Invoke(this, args);
				if (args.Handled)
					e.Handled = true;
			}
        }

		/// <summary>
		/// A carriage return is ignored so that Enter on the item does not open an editor
		/// containing it. Any other typed text replaces the value; typing "x" on a label "abc"
		/// starts editing with "x".
		/// </summary>
		private void _ParentItem_TextInput(object sender, TextCompositionEventArgs e)
		{
			if (e.Text == "\r")
				return;

			if (!IsLoaded)
				return;
            if (StartEditingOnKeyboardEvents)
			{
				e.Handled = true;
				BeginEdit(e.Text, CaretAction.GoToEnd);
			}
		}

		/// <summary>
		/// Needs a selected parent item, unless the caller suppresses that check, and the control
		/// must be enabled and editable. A null text starts from Text. On the first edit, the
		/// template content has just been created and is not loaded yet, so the caret action is
		/// stored for EditBox_Loaded to apply.
		/// </summary>
		private void BeginEdit(string text, CaretAction caretAction = CaretAction.GoToEnd, bool suppressListItemCheck = false)
		{
			if (!IsEffectivelySelected() && !suppressListItemCheck) return;
			if (!IsEnabled || !IsEditable) return;
			Controller.EditText = text ?? Text;
			Controller.IsEditing = true;
			if (_EditBox?.IsLoaded == true)
				_EditBox.FocusOnEditBox(caretAction);
			else
				_PendingFocusAction = caretAction;
		}

		/// <summary>
		/// Returns false when there is no parent item, so outside a list only the EditOnLoad path
		/// can start an edit.
		/// </summary>
		private bool IsEffectivelySelected()
		{
			if (_ParentItem is ListBoxItem li)
				return li.IsSelected;
			if (_ParentItem is HyperGridBoxItem gi)
				return gi.IsSelected;
			return false;
        }

		/// <summary>
		/// The IsEditing guard makes repeated calls harmless; for example, a LostFocus that arrives
		/// after Enter has already ended the edit does nothing. Enter and SuggestionEnter move down
		/// one item only when GoToNextItemWhenCommittingWithEnter is set. Escape and LostFocus keep
		/// a delta of 0.
		/// </summary>
		private void EndEdit(EditEndTrigger trigger, bool commit)
		{
			if (!Controller.IsEditing)
				return;
			Controller.IsEditing = false;
			var args = new EditCompletedEventArgs { Trigger = trigger };
			switch (trigger)
			{
				case EditEndTrigger.DownKey:
					args.ListBoxIndexDelta = 1;
					break;
				case EditEndTrigger.UpKey:
					args.ListBoxIndexDelta = -1;
					break;
				case EditEndTrigger.EnterKey:
				case EditEndTrigger.SuggestionEnter:
					if (GoToNextItemWhenCommittingWithEnter)
					{
						args.ListBoxIndexDelta = 1;
					}
					break;

			}
			// Text is written only when it changed, so FinalTextIfCommitting stays null for
			// unchanged or cancelled edits.
			if (commit && Text != Controller.EditText)
				TextProperty.SetValueWithWorkarounds(this, args.FinalTextIfCommitting = Controller.EditText);
			// Handlers may change ListBoxIndexDelta or set SuppressListBoxUpdate before the list
			// is touched.
			EditCompleted?.Invoke(this, args);
			if (!args.SuppressListBoxUpdate)
			{

				// The new index is clamped to the item range; with 5 items, SelectedIndex 4 and a
				// delta of 1, 5 becomes 4. UpdateLayout runs so that the container for the new
				// index exists before ContainerFromIndex. Only keyboard focus is moved here.
				var lbox = GUITools.FindVisualParent<ListBox>(_ParentItem);
				if (lbox != null)
				{
					var newIndex = lbox.SelectedIndex + args.ListBoxIndexDelta;
					if (newIndex < 0)
						newIndex = 0;
					else if (newIndex >= lbox.Items.Count)
						newIndex = lbox.Items.Count - 1;
					lbox.UpdateLayout();
					(lbox.ItemContainerGenerator.ContainerFromIndex(newIndex) as ListBoxItem)?.Focus();
					return;
				}

				// Used only when no ListBox ancestor is found.
				var hbox = GUITools.FindVisualParent<HyperListBox>(_ParentItem);
				if (hbox != null)
				{
					hbox.MoveSelection(args.ListBoxIndexDelta);
					hbox.FocusProgrammatically();
				}
			}
		}

		public event EventHandler<EditCompletedEventArgs> EditCompleted;

		public enum EditEndTrigger
		{
			Unknown,
			LostFocus,
			UpKey,
			DownKey,
			EnterKey,
			EscapeKey,
			SuggestionEnter,
			SuggestionOther,
		}
		public class EditCompletedEventArgs : EventArgs
		{
			/// <summary>
			/// Added to the list's current index by EndEdit; 1 is down, -1 is up, 0 stays.
			/// </summary>
			public int ListBoxIndexDelta;
			/// <summary>
			/// Set only when a commit actually changed Text.
			/// </summary>
			public string FinalTextIfCommitting;
			public bool SuppressListBoxUpdate;
			public EditEndTrigger Trigger;
		}

		/// <summary>
		/// Commits only if focus moved to the same ListBox or HyperListBox that owns the parent
		/// item, and a null on both sides also counts as a match. Focus anywhere else cancels the
		/// edit, and with no parent item it is always cancelled.
		/// </summary>
		private void EditBox_LostFocus(object sender, System.Windows.RoutedEventArgs e)
		{
			bool owningListBoxIsFocused = false;
			if (_ParentItem != null)
			{
				var ownerListBox = this._ParentItem.WalkVisualStack().FirstOrDefault(x => x is ListBox || x is HyperListBox);
				var focusedListBox = (Keyboard.FocusedElement as DependencyObject).WalkVisualStack().FirstOrDefault(x => x is ListBox || x is HyperListBox);
				if (focusedListBox == ownerListBox)
					owningListBoxIsFocused = true;
			}
			EndEdit(EditEndTrigger.LostFocus, owningListBoxIsFocused);
		}

		/// <summary>
		/// Enter, Up and Down commit and Escape cancels; all four are consumed so that the edit box
		/// does not handle them itself.
		/// </summary>
		private void EditBox_PreviewKeyDown(object sender, PreviewEditKeyEventArgs e)
		{
			switch (e.Key)
			{
				case PortableKeyCode.Enter:
					EndEdit(EditEndTrigger.EnterKey, true);
					e.Handled = true;
					break;
				case PortableKeyCode.Escape:
					EndEdit(EditEndTrigger.EscapeKey, false);
					e.Handled = true;
					break;
				case PortableKeyCode.Up:
					EndEdit(EditEndTrigger.UpKey, true);
					e.Handled = true;
					break;
				case PortableKeyCode.Down:
					EndEdit(EditEndTrigger.DownKey, true);
					e.Handled = true;
					break;
			}
		}

		private void EditBox_SuggestionCommitted(object sender, SuggestionCommittedEventArgs e)
		{
			// Only a suggestion committed with a newline ends the edit; other commit characters
			// keep editing.
			if (CompleteEditOnSuggestionCommits &&  Controller.IsEditing && e.CommitChar == '\n')
				EndEdit(EditEndTrigger.SuggestionEnter, true);
		}

		private void EditBox_Unloaded(object sender, RoutedEventArgs e)
		{
			if (_EditBox == sender)
				_EditBox = null;
		}

		/// <summary>
		/// A reload of the same box is ignored. A new box receives the stored popup setting and any
		/// caret action that BeginEdit left pending, which is applied once and then cleared.
		/// </summary>
		private void EditBox_Loaded(object sender, RoutedEventArgs e)
		{
			if (_EditBox == sender)
				return;
			_EditBox = (SmartTextBox)sender;
			if (_EnableCompletionPopups.HasValue)
				_EditBox.EnableCompletionPopups = _EnableCompletionPopups.Value;
			if (_PendingFocusAction != null)
			{
				_EditBox.FocusOnEditBox(_PendingFocusAction.Value);
				_PendingFocusAction = null;
			}
        }

		/// <summary>
		/// Each setter raises PropertyChanged on every assignment, even when the value is
		/// unchanged.
		/// </summary>
		public class ControllerImpl : INotifyPropertyChanged
		{
			bool _IsEditing;
			public bool IsEditing
			{
				get => _IsEditing;
				set
				{
					_IsEditing = value;
					OnPropertyChanged(nameof(IsEditing));
				}
			}
			string _EditText;
			public string EditText
			{
				get => _EditText;
				set
				{
					_EditText = value;
					OnPropertyChanged(nameof(EditText));
				}
			}
			string _LabelText;
			public string LabelText
			{
				get => _LabelText; set
				{
					_LabelText = value;
					OnPropertyChanged(nameof(LabelText));
				}
			}
			System.Windows.Media.Brush _LabelForeground;

			public event PropertyChangedEventHandler PropertyChanged;

			private void OnPropertyChanged(string name)
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
			}

			public Brush LabelForeground
			{
				get => _LabelForeground;
				set
				{
					_LabelForeground = value;
					OnPropertyChanged(nameof(LabelForeground));
				}
			}
		}

		/// <summary>
		/// Caret action waiting for the edit box to load; null when none is pending.
		/// </summary>
		CaretAction? _PendingFocusAction;
	}

}
