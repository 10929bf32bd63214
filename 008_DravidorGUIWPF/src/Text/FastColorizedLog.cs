/*
 * Keeps an append-only list of log lines, each with a text and either a Color or a
 * SolidColorBrush. Most members lock the list itself while touching it; LineCount reads the count
 * without the lock. Every append and Clear raises ContentsChanged after the lock is released, on
 * the caller's thread. A Reader from CreateReader remembers how many lines it has returned and
 * fetches only newer ones, while GetLines serves an arbitrary window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows;
using System.Windows.Threading;
using System.Text;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Automation;

namespace Dravidor.GUI.WPF.Text
{
    public class FastColorizedLog
    {
        /// <summary>
        /// Each AppendLine overload sets only one of Color and Brush; the other stays at its
        /// default.
        /// </summary>
        public struct Line
        {
            public string Text;
            public Color Color;
            public SolidColorBrush Brush;
        }
        List<Line> _Contents = new List<Line>();

        public FastColorizedLog()
        {
        }

        public int LineCount { get { return _Contents.Count; } }

        public void AppendLine(string line, Color color = default(Color))
        {
            lock (_Contents)
                _Contents.Add(new Line() { Text = line, Color = color });
            // Raised after the lock is released, so handlers run without holding it.
            ContentsChanged?.Invoke(this, EventArgs.Empty);
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            lock (_Contents)
                foreach (var e in _Contents)
                    sb.AppendLine(e.Text);
            return sb.ToString();
        }

        public void Export(List<string> result)
        {
            lock (_Contents)
                foreach (var e in _Contents)
                    result.Add(e.Text);
        }

        public void AppendLine(string line, SolidColorBrush brush)
        {
            lock (_Contents)
                _Contents.Add(new Line() { Text = line, Brush = brush });
            ContentsChanged?.Invoke(this, EventArgs.Empty);
        }



        public event EventHandler ContentsChanged;

        public void Clear()
        {
            lock (_Contents)
                _Contents.Clear();
            ContentsChanged?.Invoke(this, EventArgs.Empty);
        }

        public class Reader
        {
            FastColorizedLog _Log;
            /// <summary>
            /// Number of lines already returned; the next read starts at this index.
            /// </summary>
            int _Offset;

            public Reader(FastColorizedLog fastColorizedLog)
            {
                _Log = fastColorizedLog;
            }

            public Line[] ReadNewLines()
            {
                lock (_Log._Contents)
                {
                    // After Clear the offset can exceed the count; reading then starts again
                    // from the first line.
                    if (_Offset > _Log._Contents.Count)
                        _Offset = 0;
                    var result = _Log._Contents.Skip(_Offset).ToArray();
                    _Offset = _Log._Contents.Count;
                    return result;
                }
            }
        }

        public Reader CreateReader()
        {
            return new Reader(this);
        }

        public bool IsEmpty()
        {
            lock (_Contents)
                return _Contents.Count == 0;
        }

        public List<Line> GetLines(int first, int count)
        {
            var result = new List<Line>();
            lock (_Contents)
            {
                for (int i = first; i < first + count; i++)
                {
                    if (i < 0 || i >= _Contents.Count)
                        break;
                    result.Add(_Contents[i]);
                }
            }
            return result;
        }

        public void CopyToClipboard()
        {
            // The text is built under the lock, but the clipboard is written after the lock is
            // released, so a slow or failing clipboard call never keeps the log locked. Failures
            // are shown in a message box instead of being thrown.
            StringBuilder sb = new StringBuilder();
            lock (_Contents)
                foreach (var e in _Contents)
                    sb.AppendLine(e.Text);
            try
            {
                System.Windows.Clipboard.SetText(sb.ToString());
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "Failed to update Clipboard", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
