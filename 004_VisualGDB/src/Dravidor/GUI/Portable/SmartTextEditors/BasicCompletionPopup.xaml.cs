/*
 * Implements a completion list popup: a WPF user control whose styling (text and highlight
 * brushes, maximum list height) is exposed as portable styled properties with system-color
 * defaults. The host passes keystrokes to TryHandleKey, which moves the list selection, closes the
 * popup or raises CommitRequested. Mouse clicks on the list go through a preview handler that
 * either selects or commits. The nested Controller holds the selected index and a solid-match
 * flag; the host sets them through UpdateSelection, and the flag decides whether Enter commits.
 * The Popup property must be assigned before any key is routed here, because TryHandleKey reads it
 * first.
 */
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Tools;
using Dravidor.GUI.WPF.SmartTextEditors;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.SmartTextEditors
{
	public partial class BasicCompletionPopup : UserControl
	{
		public static readonly StyledProperty<IBasicCompletionSession> SessionProperty = PortablePropertyFactory<IBasicCompletionSession>.Register<BasicCompletionPopup>(nameof(Session));
		public static readonly StyledProperty<Controls.RuleBased.ConditionalDataTemplateCollection> SuggestionTemplatesProperty = PortablePropertyFactory<Controls.RuleBased.ConditionalDataTemplateCollection>.Register<BasicCompletionPopup>(nameof(SuggestionTemplates));

		public static readonly StyledProperty<Brush> TextForegroundProperty = PortablePropertyFactory<Brush>.Register<BasicCompletionPopup>(nameof(TextForeground), SystemColors.WindowTextBrush);
		public static readonly StyledProperty<Brush> TextBackgroundProperty = PortablePropertyFactory<Brush>.Register<BasicCompletionPopup>(nameof(TextBackground), SystemColors.ControlBrush);
		public static readonly StyledProperty<Brush> HighlightedTextForegroundProperty = PortablePropertyFactory<Brush>.Register<BasicCompletionPopup>(nameof(HighlightedTextForeground), SystemColors.HighlightTextBrush);
		public static readonly StyledProperty<Brush> HighlightedTextBackgroundProperty = PortablePropertyFactory<Brush>.Register<BasicCompletionPopup>(nameof(HighlightedTextBackground), SystemColors.HighlightBrush);
		public static readonly StyledProperty<Brush> HoveredTextForegroundProperty = PortablePropertyFactory<Brush>.Register<BasicCompletionPopup>(nameof(HoveredTextForeground), SystemColors.HighlightTextBrush);
		public static readonly StyledProperty<Brush> HoveredTextBackgroundProperty = PortablePropertyFactory<Brush>.Register<BasicCompletionPopup>(nameof(HoveredTextBackground), SystemColors.HighlightBrush);
		/// <summary>
		/// The default of 200.0 applies until a style or caller sets another value.
		/// </summary>
		public static readonly StyledProperty<double> MaxListHeightProperty = PortablePropertyFactory<double>.Register<BasicCompletionPopup>(nameof(MaxListHeight), 200.0);

		public BasicCompletionPopup.ControllerImpl Controller { get; } = new ControllerImpl();

		public BasicCompletionPopup()
		{
			InitializeComponent();
			// Preview (tunneling) subscription, so this handler runs before the ListBox's own
			// mouse handling and can suppress it.
			listBox.PreviewMouseDown += ListBox_PreviewMouseDown;
		}

		/// <summary>
		/// Bindable selection state. Each setter raises PropertyChanged even when the value is
		/// unchanged, so bound views refresh on every assignment.
		/// </summary>
		public class ControllerImpl : INotifyPropertyChanged
		{
			int _SelectedIndex;
			bool _SolidMatch;

			public int SelectedIndex
			{
				get { return _SelectedIndex; }
				set
				{
					_SelectedIndex = value;
					OnPropertyChanged(nameof(SelectedIndex));
				}
			}

			public bool SolidMatch
			{
				get { return _SolidMatch; }
				set
				{
					_SolidMatch = value;
					OnPropertyChanged(nameof(SolidMatch));
				}
			}

			public event PropertyChangedEventHandler PropertyChanged;

			private void OnPropertyChanged(string name)
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
			}

			/// <summary>
			/// Copies the filtering result's index and solid-match flag; the flag later decides
			/// whether Enter commits in TryHandleKey.
			/// </summary>
			public void UpdateSelection(SuggestionFilteringResult item)
			{
				SelectedIndex = item.Index;
				SolidMatch = item.IsSolidMatch;
			}
		}

		public IBasicCompletionSession Session
		{
			get { return SessionProperty.GetValue(this); }
			set { SessionProperty.SetValue(this, value); }
		}

		public Controls.RuleBased.ConditionalDataTemplateCollection SuggestionTemplates
		{
			get { return SuggestionTemplatesProperty.GetValue(this); }
			set { SuggestionTemplatesProperty.SetValue(this, value); }
		}

		public event EventHandler<CommitEventArgs> CommitRequested;

		public Brush TextForeground
		{
			get { return TextForegroundProperty.GetValue(this); }
			set { TextForegroundProperty.SetValue(this, value); }
		}

		public Brush TextBackground
		{
			get { return TextBackgroundProperty.GetValue(this); }
			set { TextBackgroundProperty.SetValue(this, value); }
		}

		public Brush HighlightedTextForeground
		{
			get { return HighlightedTextForegroundProperty.GetValue(this); }
			set { HighlightedTextForegroundProperty.SetValue(this, value); }
		}

		public Brush HighlightedTextBackground
		{
			get { return HighlightedTextBackgroundProperty.GetValue(this); }
			set { HighlightedTextBackgroundProperty.SetValue(this, value); }
		}

		public Brush HoveredTextForeground
		{
			get { return HoveredTextForegroundProperty.GetValue(this); }
			set { HoveredTextForegroundProperty.SetValue(this, value); }
		}

		public Brush HoveredTextBackground
		{
			get { return HoveredTextBackgroundProperty.GetValue(this); }
			set { HoveredTextBackgroundProperty.SetValue(this, value); }
		}

		public double MaxListHeight
		{
			get { return MaxListHeightProperty.GetValue(this); }
			set { MaxListHeightProperty.SetValue(this, value); }
		}

		internal SelfPositioningPopup Popup { get; set; }

		/// <summary>
		/// Returns true when the popup consumed the key and false when the caller should process it
		/// normally, for example whenever the popup is closed.
		/// </summary>
		public bool TryHandleKey(Key key)
		{
			if (!Popup.IsOpen)
				return false;
			// With an empty list only Escape is consumed, so navigation and commit keys fall
			// through to the editor.
			if (listBox.Items.Count == 0 && key != Key.Escape)
				return false;
			switch (key)
			{
				case Key.Up:
					// Clamped at 0: with no selection (-1), Up selects the first item, and at
					// index 0 it stays there.
					listBox.SelectedIndex = Math.Max(listBox.SelectedIndex - 1, 0);
					listBox.ScrollIntoView(listBox.SelectedItem);
					return true;
				case Key.Down:
					// Clamped at the last index: from -1, Down selects item 0; with 5 items, index
					// 4 stays 4.
					listBox.SelectedIndex = Math.Min(listBox.SelectedIndex + 1, listBox.Items.Count - 1);
					listBox.ScrollIntoView(listBox.SelectedItem);
					return true;
				case Key.Tab:
				case Key.Enter:
					// Tab always commits, but Enter commits only when the current match is solid;
					// otherwise Enter is left unhandled for the editor.
					if (key == Key.Enter && !Controller.SolidMatch)
						return false;
					// The pressed key is translated to its portable code so handlers can tell
					// which key triggered the commit.
					CommitRequested?.Invoke(this, new CommitEventArgs() { Key = Abstractions.PortableKeyboard.TranslateKeyCode(key) });
					return true;
				case Key.Escape:
					// Escape only closes the popup and raises no event; it works even when the
					// list is empty.
					Popup.IsOpen = false;
					return true;
				default:
					return false;
			}
		}

		private void ListBox_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			// Marking the event handled stops the ListBox from changing the selection itself; the
			// selection is set below instead.
			e.Handled = true;

			int clickCount = e.ClickCount;

			var origSrc = e.OriginalSource as DependencyObject;

			// A double click commits the current selection with IsMouseTriggered set and Key left
			// at its default.
			if (clickCount >= 2)
			{
				CommitRequested?.Invoke(this, new CommitEventArgs() { IsMouseTriggered = true });
				return;
			}

			// Walks up from the clicked visual to find the enclosing list item; clicks outside any
			// item change nothing.
			foreach (DependencyObject v in GUITools.WalkVisualStack(origSrc))
			{
				if (v is ListBoxItem lbi)
				{
					int idx = listBox.ItemContainerGenerator.IndexFromContainer(lbi);
					listBox.SelectedIndex = idx;
					// An explicitly clicked item counts as a solid match, so a following Enter
					// commits it.
					Controller.SolidMatch = true;
					break;
				}
			}
		}
	}

	public class CompletionSelectionUpdatedEventArgs : EventArgs
	{
		public SuggestionFilteringResult Result;
	}

	public class PreviewEditKeyEventArgs : EventArgs
	{
		public Dravidor.ObjectSystem.Keyboard.PortableKeyCode Key;
		public bool Handled;
	}

	public class SuggestionCommittedEventArgs : EventArgs
	{
		public readonly BasicCompletionSuggestion Suggestion;
		public readonly char CommitChar;

		public SuggestionCommittedEventArgs(BasicCompletionSuggestion suggestion, char ch)
		{
			Suggestion = suggestion;
			CommitChar = ch;
		}
	}

	/// <summary>
	/// Key is filled for keyboard commits, while mouse commits set IsMouseTriggered instead.
	/// </summary>
	public class CommitEventArgs : EventArgs
	{
		public Dravidor.ObjectSystem.Keyboard.PortableKeyCode Key;
		public bool IsMouseTriggered;
	}
}
