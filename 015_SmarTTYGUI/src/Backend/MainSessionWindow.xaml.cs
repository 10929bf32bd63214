/*
 * Controls the suggestion popup shown over a terminal. It keeps the full entry list from the
 * update event and filters it by a case-insensitive substring of each entry's first line. It
 * exposes the filtered Items, the selected index and a hint text, raising PropertyChanged for
 * binding. Up and Down move the selection, while Enter or Tab raise ItemSelected; selecting the
 * item that was just pressed with the mouse raises it as well. SetItemList and DisplayException
 * can replace the entries later. IsOpen follows the popup's Closed event, and PlacePopup offers a
 * position above or below the anchor point.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls.Primitives;
using ManagedLibSSH2;
using ManagedLibSSH2.Terminal;
using static VisualGDBUtils;
using VisualTTY;
using static VisualTTY.VirtualTerminalPopupSummary;
using Keys = System.Windows.Forms.Keys;

namespace SmarTTY.GUI.Backend
{
	class SuggestionPopupController : INotifyPropertyChanged, IClosablePopup
	{
		/// <summary>
		/// This is the unfiltered list. It may be null while loading or after DisplayException, and
		/// filtering then treats it as empty.
		/// </summary>
		SuggestionPopupEntry[] AllEntries;
		MainWindowController _Controller;
		SuggestionPopupUpdateEventArgs _Args;

		public bool IsDarkTheme
		{
			get
			{
				return _Controller.Settings.Theme == ManagedLibSSH2.Settings.SmarTTYTheme.Dark;
			}
		}

		System.Windows.Controls.Primitives.Popup _VirtualTerminalPopup;

		public SuggestionPopupController(MainWindowController mainWindowController, SuggestionPopupUpdateEventArgs e, System.Windows.Controls.Primitives.Popup popup)
		{
			AllEntries = e.Items;
			_Controller = mainWindowController;
			_Args = e;
			_VirtualTerminalPopup = popup;

			// IsOpen becomes true here and turns false only when the WPF popup closes. From then
			// on, TryHandleKeyEvent passes every key through.
			IsOpen = true;
			popup.Closed += (s, e2) =>
			{
				IsOpen = false;
			};

			UpdateFilteredItems();
		}

		public string NoItemsHint
		{
			get
			{
				// Hint order when nothing is shown: the exception message, then the loading hint
				// if there are no entries, then a no-match message. When there are items the hint
				// is null, so it is hidden.
				if ((Items?.Length ?? 0) == 0)
				{
					if (_Exception != null)
						return _Exception.Message;
					if (AllEntries == null)
                        return _Args.Hint ?? "Loading...";
                    return "No suggestions matching \'" + _Filter + "\' found";
				}

				return null;
			}
		}

		public string Title 
		{ 
			get
			{
				return _Args.Title;
			}
		}

        public VirtualTerminalPopupIcon Icon
        {
            get
            {
                return _Args.Icon;
            }
        }


        public class Item
		{
			internal SuggestionPopupEntry Entry;
			public VirtualTerminalPopupItemIcon Icon => Entry.SmallIcon;
			public string Text => Entry.FirstLine;
			public string ExtraText => Entry.OtherLines;

            public ShortcutButtonIcon ShortcutIcon
            {
                get
				{
					if (Entry.ActivationHandler is FileOrDirectoryInfo fileOrDir)
					{
						if (!fileOrDir.IsDirectory)
							return ShortcutButtonIcon.Open;
						else
							return ShortcutButtonIcon.Go;
					}
					else
						return ShortcutButtonIcon.None;

				}
            }

            public string ShortcutTip
            {
                get
                {
					if (Entry.ActivationHandler is FileOrDirectoryInfo fileOrDir)
					{
						if (!fileOrDir.IsDirectory)
							return "Open in text editor";
						else
							return "Open in another tab";
					}
					else
						return null;
                }
            }

        }

        Item _SelectedItem = null;
		public Item SelectedItem
		{
			get
			{
				return _SelectedItem;
			}
			set
			{
				_SelectedItem = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SelectedItem"));
				// ItemSelected fires here, with Keys.None, only if the new selection is the item
				// last pressed with the mouse. Selection changes from anywhere else just update
				// the binding.
				if (value != null && value == _MouseDownItem)
					ItemSelected?.Invoke(value.Entry, System.Windows.Forms.Keys.None);
            }
		}

        public Item[] Items { get; private set; }


        public bool IsOpen { get; private set; }



        public event PropertyChangedEventHandler PropertyChanged;
        public event Action<SuggestionPopupEntry, System.Windows.Forms.Keys> ItemSelected;

		string _Filter;

		public void UpdateFilteredItems()
		{
			var filter = _Filter;
            // A null or empty filter keeps all entries. Otherwise the match is a case-insensitive
            // substring test, so filter "log" keeps "Catalog" and "LOGS".
            Items = ((AllEntries ?? new SuggestionPopupEntry[0]).Where(e => string.IsNullOrEmpty(filter) || e.FirstLine.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) != -1)
				.Select(e => MakeItem(e, filter))).ToArray();
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Items"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("NoItemsHint"));
			UpdateIndex();
		}

		private Item MakeItem(SuggestionPopupEntry e, string filter)
		{
			return new Item() { Entry = e };
		}

		public void SetFilter(string filter)
		{
			_Filter = filter;
            UpdateFilteredItems();
			UpdateIndex();
        }

        int _SelectedIndex = 0;

        /// <summary>
        /// Selects the first item whose Text starts with the filter. This check is case-sensitive,
        /// unlike filtering. For filter "lo" and items "Log", "blob", "local", the index is 2. An
        /// empty filter gives 0. If items exist but none has the prefix, the index is -1.
        /// </summary>
        void UpdateIndex()
		{
			if (Items.Length == 0)
			{
				SelectedIndex = -1;
			}
			else
			{
				int res = -1;
				for (int i = 0; i < Items.Length; i++)
				{
					if (Items[i].Text.StartsWith(_Filter ?? ""))
					{
						res = i;
						break;
					}
				}

				SelectedIndex = res;
			}
		}

		public void Close()
		{
			_VirtualTerminalPopup.IsOpen = false;
		}

		public int SelectedIndex 
		{
			get
			{
				return _SelectedIndex;
			}
			set
			{
				_SelectedIndex = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SelectedIndex"));
            }
        }


        public enum ShortcutButtonIcon
		{
			None, Open, Go
		}

        /// <summary>
        /// Up and Down are always consumed, even at the ends of the list. Enter and Tab are
        /// consumed only if an item is selected, and they pass the key on with ItemSelected. Every
        /// other key, or any key while closed, returns false so the terminal handles it.
        /// </summary>
        public bool TryHandleKeyEvent(System.Windows.Forms.KeyEventArgs e)
		{
			if (!IsOpen)
				return false;
			switch (e.KeyCode)
			{
				case Keys.Up:
					{
						if (SelectedIndex > 0)
							SelectedIndex--;
						return true;
					}
				case Keys.Down:
					{
						if (SelectedIndex < Items.Length - 1)
							SelectedIndex++;
						return true;
					}

				case Keys.Enter:
				case Keys.Tab:
                    {
						if (SelectedItem != null)
						{
							ItemSelected?.Invoke(SelectedItem.Entry, e.KeyCode);
							return true;
						}

						break;
					}
			}

			return false;
		}

        internal System.Windows.Controls.Primitives.CustomPopupPlacement[] PlacePopup(System.Windows.Size popupSize, System.Windows.Size targetSize, System.Windows.Point offset)
		{
			// The first candidate places the popup just above the anchor, by subtracting the popup
			// height from Y. The second places it below, at Y plus PointBottomOffset. WPF uses the
			// second when the first does not fit. Both points are converted from screen
			// coordinates through the controller.
			return new CustomPopupPlacement[]
			{
				new CustomPopupPlacement(PointToRelative(_Args.Point.X, _Args.Point.Y - popupSize.Height), PopupPrimaryAxis.Vertical),
				new CustomPopupPlacement(PointToRelative(_Args.Point.X, _Args.Point.Y + _Args.PointBottomOffset), PopupPrimaryAxis.Vertical)
            };
		}

        private System.Windows.Point PointToRelative(double x, double y)
        {
			return _Controller.PointFromScreen(new System.Windows.Point(x, y));
        }

		Item _MouseDownItem = null;

		public void OnItemMouseDown(Item item)
		{
			_MouseDownItem = item;
		}

        Exception _Exception = null;
		public void DisplayException(Exception ex)
		{
			// Dropping the entries makes the list empty, so NoItemsHint shows the exception
			// message.
			_Exception = ex;
            AllEntries = null;
            UpdateFilteredItems();
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("NoItemsHint"));
		}

		public void SetItemList(SuggestionPopupEntry[] items)
		{
			AllEntries = items;
			UpdateFilteredItems();
        }

		/// <summary>
		/// With onlyIfPrefixMatch, the default is returned when the filter is empty or the selected
		/// first line lacks the filter as a case-sensitive prefix. This is the same prefix test
		/// UpdateIndex uses.
		/// </summary>
		public SuggestionPopupEntry GetSelectedItem(bool onlyIfPrefixMatch)
		{
			var selected = SelectedItem;
			if (selected == null)
				return default(SuggestionPopupEntry);
			if (onlyIfPrefixMatch)
			{
				if (string.IsNullOrEmpty(_Filter) || !selected.Entry.FirstLine.StartsWith(_Filter))
					return default(SuggestionPopupEntry);
			}
			return selected.Entry;
		}
    }
}
