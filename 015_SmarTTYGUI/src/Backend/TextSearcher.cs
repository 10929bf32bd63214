/*
 * Holds the find-bar state for one editor control: visibility, search text and case sensitivity,
 * each raising PropertyChanged when set. Search chooses a start point from the caret and
 * selection, then calls the editor's FindString. If nothing is found, or an exception is thrown, a
 * message box reports it.
 */
using System;
using System.ComponentModel;
using ManagedLibSSH2;
using ManagedLibSSH2.Terminal;
using static VisualGDBUtils;

#pragma warning disable 67

namespace SmarTTY.GUI.Backend
{
    public class TextSearcher : INotifyPropertyChanged
    {
        private EditorControl _Editor;

        public TextSearcher(EditorControl e)
        {
            _Editor = e;
        }

        bool _IsVisible = false;
        public bool IsVisible
        {
            get
            {
                return _IsVisible;
            }
            set
            {
                _IsVisible = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsVisible"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        string _SearchedText = null;
        public string SearchedText 
        {
            get
            {
                return _SearchedText;
            }
            set
            {
                _SearchedText = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SearchedText"));
            }
        }

        bool _CaseSensitive;
        public bool CaseSensitive
        {
            get
            {
                return _CaseSensitive;
            }
            set
            {
                _CaseSensitive = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CaseSensitive"));
            }
        }
        public void Search(bool up)
        {
            try
            {
                var editor = _Editor;
                var caret = new ManagedLibSSH2.Terminal.BufferPoint(0, 0);
                // Without a valid caret, the search starts at buffer position (0,0).
                if (editor.CaretPositionOrNone.IsValid)
                    caret = editor.CaretPositionOrNone;
                if (up)
                {
                    // When the caret lies at or beyond the selection end, the upward search starts
                    // there. A downward search does the same when the caret lies at or before it.
                    // So with a selection ending at (3,9) and the caret at (3,5), searching down
                    // starts at (3,9).
                    if (editor.SelectionEnd.IsValid && caret >= editor.SelectionEnd)
                        caret = editor.SelectionEnd;
                }
                else
                {
                    if (editor.SelectionEnd.IsValid && caret <= editor.SelectionEnd)
                        caret = editor.SelectionEnd;
                }

                // Case sensitivity is passed inverted, as the ignore-case argument.
                var found = editor.FindString(caret, SearchedText, up, !CaseSensitive, true, EditorControl.DoubleBufferSelection.Regular);
                if (found.IsValid == false)
                    MessageBoxes.Info("Cannot find \"" + SearchedText + "\"");
            }
            catch (Exception ex)
            {
                MessageBoxes.Exception(ex);
                return;
            }
        }

        public void Activate()
        {
            // Setting false then true raises two notifications, so listeners see a change even
            // when the bar was already visible.
            IsVisible = false;
            IsVisible = true;
        }

        public void Hide()
        {
            IsVisible = false;
        }
    }
}
