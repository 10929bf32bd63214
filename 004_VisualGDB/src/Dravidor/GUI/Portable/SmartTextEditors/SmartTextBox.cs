/*
 * A TextBox that mirrors its text into a portable Text property and runs completion sessions from
 * a provider looked up as a resource by CompletionProviderKey. Ctrl+Space or a single typed
 * character starts a session; a character typed without keyboard focus is kept until focus
 * returns. While the popup is open, keys go to it first, and text and caret changes feed the
 * session's UpdateItems, whose action commits, cancels or restarts. Controller holds the current
 * session. A commit writes back text and caret and raises SuggestionCommitted. Keys that
 * completion does not consume go to PreviewEditKeyDown.
 */
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls.RuleBased;
using Dravidor.GUI.WPF.SmartTextEditors;
using Dravidor.GUI.Portable.Tools;
using System;
using System.Linq;
using Dravidor.GUI.WPF.FilesAndLists;
using Dravidor.GUI.Portable.FilesAndLists;
using Dravidor.ObjectSystem.Keyboard;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Controls;
using System.ComponentModel;

namespace Dravidor.GUI.Portable.SmartTextEditors
{
	public class SmartTextBox : System.Windows.Controls.TextBox
	{
		/// <summary>
		/// Exposes the current session for observers. The setter raises PropertyChanged on every
		/// assignment, even with the same value.
		/// </summary>
		public class ControllerImpl : INotifyPropertyChanged
		{
			private IBasicCompletionSession _CompletionSession;

			public event PropertyChangedEventHandler PropertyChanged;

			private void OnPropertyChanged(string name)
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
			}

			public IBasicCompletionSession CompletionSession
			{
				get
				{
					return _CompletionSession;
				}

				set
				{
					_CompletionSession = value;
					OnPropertyChanged(nameof(CompletionSession));
				}
			}
		}

		/// <summary>
		/// The constructor binds the base TextBox.TextProperty two-way to this property with the
		/// PropertyChanged trigger, so each keystroke reaches it.
		/// </summary>
		public static readonly StyledProperty<string> TextProperty = PortablePropertyFactory<string>.Register<SmartTextBox>("Text", "", PortablePropertyFlags.IsTwoWay);
		public new string Text
		{
			get => TextProperty.GetValue(this);
			set => TextProperty.SetValue(this, value);
		}

		/// <summary>
		/// Created on the first TryStartSession that finds a provider, then reused for all later
		/// sessions.
		/// </summary>
		private SelfPositioningPopup _Popup;

		public static readonly StyledProperty<string> CompletionProviderKeyProperty = PortablePropertyFactory<string>.Register<SmartTextBox>("CompletionProviderKey", ModelTransformerKeys.DefaultCompletionProvider, PortablePropertyFlags.None);
		public string CompletionProviderKey
		{
			get => CompletionProviderKeyProperty.GetValue(this);
			set => CompletionProviderKeyProperty.SetValue(this, value);
		}

		public static readonly StyledProperty<ICompletionProviderContext> CompletionProviderContextProperty = PortablePropertyFactory<ICompletionProviderContext>.Register<SmartTextBox>("CompletionProviderContext", null, PortablePropertyFlags.None);
		public ICompletionProviderContext CompletionProviderContext
		{
			get => CompletionProviderContextProperty.GetValue(this);
			set => CompletionProviderContextProperty.SetValue(this, value);
		}


		public static readonly StyledProperty<ConditionalDataTemplateCollection> SuggestionTemplatesProperty = PortablePropertyFactory<ConditionalDataTemplateCollection>.Register<SmartTextBox>("SuggestionTemplates", null, PortablePropertyFlags.None);
		public ConditionalDataTemplateCollection SuggestionTemplates
		{
			get => SuggestionTemplatesProperty.GetValue(this);
			set => SuggestionTemplatesProperty.SetValue(this, value);
		}
		
		public static readonly StyledProperty<System.Windows.Style> CompletionPopupStyleProperty = PortablePropertyFactory<System.Windows.Style>.Register<SmartTextBox>("CompletionPopupStyle", null, PortablePropertyFlags.None);
		public System.Windows.Style CompletionPopupStyle
		{
			get => CompletionPopupStyleProperty.GetValue(this);
			set => CompletionPopupStyleProperty.SetValue(this, value);
		}

		/// <summary>
		/// Caret position at the last session update. It lets HandleTextEvent skip selection events
		/// that leave the caret where it was.
		/// </summary>
		private int _LastReportedCursorPosition;

		/// <summary>
		/// Non-null only while popup.Show runs, so CompletionPopup_Closed can ignore closes caused
		/// during that call.
		/// </summary>
		private IBasicCompletionSession _InitializedSession;

		public VerticalAlignment PopupAlignment { get; set; } = VerticalAlignment.Bottom;

		public ControllerImpl Controller { get; } = new ControllerImpl();

		public SmartTextBox()
		{
			this.AddPreviewKeyDown(TextBox_PreviewKeyDown);
			TextChanged += TextBox_TextChanged;
			FocusVisualStyle = null;
			// A selection change passes null, which HandleTextEvent treats as a caret-only update.
			SelectionChanged += (s, e) => HandleTextEvent(null);
			SetBinding(TextBox.TextProperty, new Binding() { Source = this, Path = new PropertyPath(nameof(Text)), UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged, Mode = BindingMode.TwoWay });
			this.MonitorDirectFocus(ApplyisFocused);
		}

		/// <summary>
		/// A character typed while the box lacked keyboard focus, or '\0' for none. It is used on
		/// the next focus gain and cleared by any text change.
		/// </summary>
		private char _PendingCompletionChar;

		private SelfPositioningPopup CreateCompletionPopup()
		{
			BasicCompletionPopup popup = new BasicCompletionPopup() { Session = Controller.CompletionSession, SuggestionTemplates = SuggestionTemplates };
			popup.CommitRequested += CompletionPopup_CommitRequested;
			var core = new SelfPositioningPopup(popup, this, PopupAlignment) { Style = CompletionPopupStyle };
			core.Closed += CompletionPopup_Closed;
			return core;
		}

		private void ApplyisFocused(bool isFocused)
		{
			try
			{
				if (isFocused)
				{
					if (_PendingCompletionChar != '\0')
					{
						TryStartSession(_PendingCompletionChar);
						_PendingCompletionChar = '\0';
					}
				}
				else
				{
					// Losing focus cancels an open session and then raises TextBoxLostFocus.
					if (_Popup?.IsOpen ?? false)
						CancelCompletionSession();
					TextBoxLostFocus?.Invoke(this, new RoutedEventArgs());
				}
			}
			catch
			{
			}
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
		}

		public event EventHandler<PreviewEditKeyEventArgs> PreviewEditKeyDown;

		/// <summary>
		/// Nullable so that null means "inherit": ShouldShowCompletionPopup then takes the value
		/// from visual ancestors.
		/// </summary>
		public static readonly DependencyProperty EnableCompletionPopupsProperty = DependencyProperty.RegisterAttached("EnableCompletionPopups", typeof(bool?), typeof(SmartTextBox));

		public static bool? GetEnableCompletionPopups(DependencyObject obj)
		{
			return (bool?)obj.GetValue(EnableCompletionPopupsProperty);
		}

		public static void SetEnableCompletionPopups(DependencyObject obj, bool? value)
		{
			obj.SetValue(EnableCompletionPopupsProperty, value);
		}

		public bool? EnableCompletionPopups
		{
			get => (bool?)GetValue(EnableCompletionPopupsProperty);
			set => SetValue(EnableCompletionPopupsProperty, value);
		}

		/// <summary>
		/// The box's own non-null value decides first, then the nearest ancestor with a non-null
		/// value. If none is found, popups are on (null != false). Example: own null, parent false
		/// gives false. An exception gives false.
		/// </summary>
		private bool ShouldShowCompletionPopup()
		{
			try
			{
				var value = EnableCompletionPopups;
				if (value == null)
				{
					foreach (var parent in GUITools.WalkVisualStack(this))
					{
						if (parent == null)
							break;
						var parentValue = SmartTextBox.GetEnableCompletionPopups(parent);
						if (parentValue != null)
						{
							value = (parentValue.Value);
							break;
						}
					}
				}

				return value != false;
			}
			catch
			{
				return false;
			}
		}

		private void TextBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			if (!e.Handled && ShouldShowCompletionPopup())
			{
				// An open popup gets the key first. When it is closed, Ctrl+Space starts a session
				// with no typed character.
				if (_Popup?.IsOpen ?? false)
				{
					if (_Popup.Content.TryHandleKey(e.Key))
					{
						e.Handled = true;
						return;
					}
				}
				else if (e.Key == System.Windows.Input.Key.Space && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
				{
					TryStartSession('\0');
					e.Handled = true;
				}
			}

			// Whatever completion did not consume goes on as a portable key code. A handler that
			// sets Handled stops the WPF key too.
			if (!e.Handled)
			{
				PreviewEditKeyEventArgs args = new PreviewEditKeyEventArgs() { Key = e.TranslateKeyEvent().Code };
				PreviewEditKeyDown?.Invoke(this, args);
				if (args.Handled)
					e.Handled = true;
			}
		}



		/// <summary>
		/// Returns without change if the key is null or no provider resource exists. A null session
		/// leaves the popup created but not shown. The provider may move caretPosition through the
		/// ref, and the result becomes AnchorCursorPosition.
		/// </summary>
		private void TryStartSession(char typedChar)
		{
			int caretPosition = CaretIndex;
			if (CompletionProviderKey == null)
				return;
			if (!(TryFindResource(CompletionProviderKey) is IBasicCompletionProvider provider))
				return;
			var popup = _Popup ?? (_Popup = CreateCompletionPopup());
			var session = provider.TryStartCompletionSession(CompletionProviderContext, Text, ref caretPosition, typedChar);
			if (session != null)
			{
				Controller.CompletionSession = popup.Content.Session = session;
				if (session is IBasicCompletionSessionWithBackgroundUpdates sessionWithUpdates)
					sessionWithUpdates.SelectionUpdated += (s, e) =>
					 {
						 // Background updates reach the popup only while that session is still
						 // current. Updates from replaced sessions are dropped.
						 if (s == Controller.CompletionSession)
							 popup.Content.Controller.UpdateSelection(e.Result);
					 };
				// First filter pass, using the current caret and no change list.
				popup.Content.Controller.UpdateSelection(session.UpdateItems(Text ?? "", CaretIndex, null));

				AnchorCursorPosition = caretPosition;
				try
				{
					_InitializedSession = session;
					popup.Show(PopupAlignment, default(Point));
				}
				finally
				{
					_InitializedSession = null;
				}
			}
		}

		public void FocusOnEditBox(CaretAction action = CaretAction.None)
		{
			Focus();
			Keyboard.Focus(this);
			// A null Text counts as length 0. CaretAction.None leaves the selection as it is.
			int len = Text?.Length ?? 0;
			switch (action)
			{
				case CaretAction.GoToEnd:
					SelectionStart = len;
					SelectionLength = 0;
					break;
				case CaretAction.SelectAll:
					SelectionStart = 0;
					SelectionLength = len;
					break;
			}
		}

		public event EventHandler<PortableTextChangedEventArgs> PortableTextChanged;

		private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			// A null change list from WPF gives a null sequence to the args.
			PortableTextChangedEventArgs ptc = new PortableTextChangedEventArgs(this, e.Changes?.Select(c => new PortableTextChange { Offset = c.Offset, AddedLength = c.AddedLength, RemovedLength = c.RemovedLength }));
			_PendingCompletionChar = '\0';
			if (ShouldShowCompletionPopup())
			{
				bool popupVisible = _Popup?.IsOpen ?? false;
				// Open popup with a session: the edit updates the session. Closed popup and a
				// single typed character: a session starts now, or later if focus is elsewhere.
				// Multi-character edits start nothing.
				if (popupVisible && Controller.CompletionSession != null)
					HandleTextEvent(ptc);
				else if (ptc.SingleChar != '\0' && !popupVisible)
				{
					if (IsKeyboardFocusWithin)
						TryStartSession(ptc.SingleChar); //Somehow resetting the keyboard focus triggers TextBox_TextChanged where the textbox doesn't really have the focus. Since we cannot show a popup in this case, we have to wait until the textbox gets focus again.
					else
						_PendingCompletionChar = ptc.SingleChar;
				}
			}
			// Raised for every text change, whether or not completion is enabled.
			PortableTextChanged?.Invoke(this, ptc);
		}


		private void CompletionPopup_CommitRequested(object sender, CommitEventArgs e)
		{
			// Tab and Enter commit with '\t' and '\n'. Other keys commit with '\0'.
			char ch = '\0';
			switch (e.Key)
			{
				case PortableKeyCode.Tab:
					ch = '\t';
					break;
				case PortableKeyCode.Enter:
					ch = '\n';
					break;
			}
			DoCommit(ch);
		}

		private void DoCommit(char ch)
		{
			string text = Text;
			var suggestions = Controller.CompletionSession.FilteredSuggestions;
			SuggestionCommittedEventArgs notify = null;
			if(_Popup == null)
				return;
			// An out-of-range or negative selection only closes the popup, without committing.
			if (suggestions != null && _Popup.Content.Controller.SelectedIndex >= 0 && _Popup.Content.Controller.SelectedIndex < suggestions.Length)
			{
				int cursor = CaretIndex;
				var selectedSuggestion = suggestions[_Popup.Content.Controller.SelectedIndex];
				Controller.CompletionSession.Commit(ref text, ref cursor, selectedSuggestion, ch);
				// The session is cleared before Text and CaretIndex are written while the popup is
				// still open. The resulting TextChanged and SelectionChanged therefore neither
				// update nor start a session.
				Controller.CompletionSession = null;
				notify = new SuggestionCommittedEventArgs(selectedSuggestion, ch);
				Text = text;
				CaretIndex = cursor;
			}
			_Popup.IsOpen = false;
			if (notify != null)
				SuggestionCommitted?.Invoke(this, notify);
		}

		public event EventHandler<SuggestionCommittedEventArgs> SuggestionCommitted;

		private void HandleTextEvent(PortableTextChangedEventArgs optionalChanges)
		{
			int caretPosition = CaretIndex;
			// Null changes with an unchanged caret mean a selection event that did not move the
			// caret. Returning keeps the suggestions intact.
			if (optionalChanges == null && _LastReportedCursorPosition == caretPosition)
				return; //The SelectionChanged event may be triggered by lost focus and may clean the current suggestions even though the user didn't invoke the control.

			var session = Controller.CompletionSession;
			var popup = _Popup;
			if (session == null || popup == null)
				return;

			_LastReportedCursorPosition = caretPosition;
			var result = session.UpdateItems(Text, caretPosition, optionalChanges);
			popup.Content.Controller.UpdateSelection(result);
			switch (result.Action)
			{
				case CompletionSessionAction.Commit:
				case CompletionSessionAction.CommitAndMaybeReopen:
					DoCommit(optionalChanges?.SingleChar ?? '\0');
					// After a commit the session is already null, so the CancelAndMaybeReopen
					// branch just closes the popup and retries with the same character.
					if (result.Action == CompletionSessionAction.CommitAndMaybeReopen)
						goto case CompletionSessionAction.CancelAndMaybeReopen;
					break;
				case CompletionSessionAction.Cancel:
					CancelCompletionSession();
					break;
				case CompletionSessionAction.CancelAndMaybeReopen:
					CancelCompletionSession();
					TryStartSession(optionalChanges?.SingleChar ?? '\0');
					break;
			}
		}

		private void CompletionPopup_Closed(object sender, EventArgs e)
		{
			if (Controller.CompletionSession == _InitializedSession && _InitializedSession != null) //This hack is required to prevent ComboBox from prematurely cancelling the session when its popup is closed without the user interaction (i.e. due to a layout update, etc)
				return;
			// Any other close cancels and clears the current session.
			Controller.CompletionSession?.Cancel();
			Controller.CompletionSession = null;
		}

		public void CancelCompletionSession()
		{
			// The popup is closed first. The next lines still cancel and clear the session if it
			// remains set.
			if (_Popup != null)
				_Popup.IsOpen = false;
			Controller.CompletionSession?.Cancel();
			Controller.CompletionSession = null;
		}

		public event RoutedEventHandler TextBoxLostFocus;

		public bool TryConsumeEscape()
		{
			// Escape goes to the popup first, then to PreviewEditKeyDown. The result says whether
			// either one consumed it.
			if (_Popup?.Content.TryHandleKey(Key.Escape) ?? false)
				return true;

			PreviewEditKeyEventArgs args = new PreviewEditKeyEventArgs() { Key = PortableKeyCode.Escape };
			PreviewEditKeyDown?.Invoke(this, args);
			return args.Handled;
		}

		public bool IsPopupVisible => _Popup?.IsOpen ?? false;

		/// <summary>
		/// Caret position returned by the provider when the current session started.
		/// </summary>
		internal int AnchorCursorPosition
		{
			get;
			private set;
		}
	}
}
