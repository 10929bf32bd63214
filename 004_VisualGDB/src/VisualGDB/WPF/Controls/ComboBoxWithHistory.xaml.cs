/*
 * Provides an editable text box that remembers earlier entries as suggestions and keeps them in a
 * history manager looked up as a resource by key. The control forwards text edits to its
 * controller, which records the time of each edit. A periodic timer callback adds the text to the
 * front of the list once it has stayed unchanged for the auto-save timeout, and Return adds it at
 * once. Each list change is written back to the manager as a full array. Swapping the manager
 * reloads the list and puts its first entry into the text.
 */
using System;
using sc=System.Collections;
using System.Linq;
using VisualGDBExtensibility;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VisualGDB.WPF.Controls
{
	/// <summary>
	/// Interaction logic for ComboBoxWithHistory.xaml
	/// </summary>
	public partial class ComboBoxWithHistory : UserControl
    {
        public const string DefaultHistoryManagerKey = "DefaultComboBoxHistoryManager";
        public const int DefaultAutoSaveTimeout = 2000;

		public ControllerImpl Controller { get; } = new ControllerImpl();

		public ComboBoxWithHistory()
		{
			InitializeComponent();
			// This timer callback is the only path for auto-saving idle text, so a save can come
			// up to one interval after the timeout.
			Dravidor.GUI.WPF.VisibleControlTimer.Create(this, 500, Controller.OnTimer, System.Windows.Threading.DispatcherPriority.Normal);
			// The manager follows whatever resource is found under the key and is re-resolved when
			// the key property changes.
			SetResourceReference(HistoryManagerProperty, HistoryManagerKey);
		}

		#region Dependency properties
		private static readonly DependencyProperty HistoryManagerProperty = DependencyProperty.Register("HistoryManager", typeof(IComboBoxHistoryManager), typeof(ComboBoxWithHistory));
		public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(ComboBoxWithHistory), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
		public static readonly DependencyProperty HistoryManagerKeyProperty = DependencyProperty.Register("HistoryManagerKey", typeof(string), typeof(ComboBoxWithHistory), new PropertyMetadata(DefaultHistoryManagerKey));
		public static readonly DependencyProperty AutoSaveTimeoutProperty = DependencyProperty.Register("AutoSaveTimeout", typeof(int), typeof(ComboBoxWithHistory), new PropertyMetadata(2000));

		public string Text { get { return (string)GetValue(TextProperty); } set { SetValue(TextProperty, value); } }
		public string HistoryManagerKey { get { return (string)GetValue(HistoryManagerKeyProperty); } set { SetValue(HistoryManagerKeyProperty, value); } }
		public int AutoSaveTimeout { get { return (int)GetValue(AutoSaveTimeoutProperty); } set { SetValue(AutoSaveTimeoutProperty, value); }  }

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// Ticks read only the controller's copy of the timeout, so it is synced here; its
			// initial 2000 matches the metadata default.
			if(e.Property == AutoSaveTimeoutProperty)
				if(e.NewValue is int)
				{
					int timeout = (int)e.NewValue;
					Controller.AutoSaveTimeout = timeout;
				}
			if (e.Property == TextProperty)
				Controller.OnTextChanged(e.NewValue as string);
			else if (e.Property == HistoryManagerKeyProperty)
				SetResourceReference(HistoryManagerProperty, HistoryManagerKey);
			else if (e.Property == HistoryManagerProperty)
			{
				// After a manager swap the first suggestion becomes the text; SetCurrentValue
				// leaves any binding on Text in place, and an empty history leaves the text
				// unchanged.
				Controller.UpdateHistoryManager(e.NewValue as IComboBoxHistoryManager);
				var firstItem = Controller.Suggestions.FirstOrDefault();
				if (firstItem != null)
					if (!Equals(GetValue(TextProperty), firstItem))
						SetCurrentValue(TextProperty, firstItem);
			}
		}
		#endregion

		public class ControllerImpl
        {
			public ObservableCollection<string> Suggestions { get; } = new ObservableCollection<string>();
			public int AutoSaveTimeout = 2000;

			private string _LastKnownText;
			private DateTime _LastChangeTime;
			private string _LastAddedText;

			private IComboBoxHistoryManager _HistoryManager;

			/// <summary>
			/// Saves only text that is non-empty, differs from the last saved entry and has been
			/// unchanged for at least AutoSaveTimeout ms. A timeout of zero or less disables
			/// auto-save, which leaves Return as the only trigger.
			/// </summary>
			public void OnTimer()
			{
				if (_LastKnownText == _LastAddedText || string.IsNullOrEmpty(_LastKnownText))
					return;
                if (AutoSaveTimeout > 0)
                {
				    if ((DateTime.Now - _LastChangeTime).TotalMilliseconds >= AutoSaveTimeout)
				    	AddCurrentItemToHistory();
                }
			}

			public void OnTextChanged(string v)
			{
				_LastKnownText = v ?? "";
				_LastChangeTime = DateTime.Now;
			}

			/// <summary>
			/// Writes the empty list to the manager and forgets the last saved text, so text still
			/// in the box is added again on a later tick once it has been idle long enough.
			/// </summary>
			public void ClearHistory()
			{
				Suggestions.Clear();
				_HistoryManager?.SetSuggestions(Suggestions.ToArray());
				_LastAddedText = null;
			}

			public void UpdateHistoryManager(IComboBoxHistoryManager manager)
			{
				_HistoryManager = manager;
				Suggestions.Clear();
				// A null manager or a null result leaves the list empty.
				var s = _HistoryManager?.GetSuggestions() ?? new string[0];
				foreach (var x in s)
					Suggestions.Add(x);
			}

			/// <summary>
			/// Moves an existing entry to the front instead of duplicating it: with [a, b, c] and
			/// text c, index 2 moves to 0, giving [c, a, b]. New text is inserted at 0, and nothing
			/// here caps the list length.
			/// </summary>
			internal void AddCurrentItemToHistory()
			{
				var v = _LastKnownText;
				if (string.IsNullOrEmpty(v))
					return;
				_LastAddedText = v;
				int idx = Suggestions.IndexOf(v);
				if (idx < 0)
					Suggestions.Insert(0, v);
				else if (idx > 0)
					Suggestions.Move(idx, 0);
				_HistoryManager?.SetSuggestions(Suggestions.ToArray());
			}
		}

		private void ClearHistory_Click(object sender, RoutedEventArgs e)
		{
			try
            {
            	Controller.ClearHistory();
			}
            catch(Exception ex)
            {
            	Dialogs2.ReportException(ex);
            }
		}

		private void AdvancedComboBox_KeyDown(object sender, KeyEventArgs e)
		{
			if(e.Key == Key.Return)
				Controller.AddCurrentItemToHistory();
		}
	}

	/// <summary>
	/// Keeps suggestions in memory only; a null initial array becomes empty, SetSuggestions stores
	/// whatever array it receives, and GetSuggestions returns that same instance.
	/// </summary>
	public class BasicComboBoxHistoryManager : IComboBoxHistoryManager
	{
		public BasicComboBoxHistoryManager(string[] suggestions)
		{
			Suggestions = suggestions ?? new string[0];
		}

		public string[] Suggestions { get; private set; }

		public string[] GetSuggestions()
		{
			return Suggestions;
		}
		public void SetSuggestions(string[] suggestions)
		{
			Suggestions = suggestions;
		}
	}
}
