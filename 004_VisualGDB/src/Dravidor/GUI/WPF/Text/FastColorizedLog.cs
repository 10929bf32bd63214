using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Dravidor.GUI.WPF.Text
{
    public class FastColorizedLog
    {
        public class Reader
        {
            FastColorizedLog _Log;
            int _Offset = 0;

            public Reader(FastColorizedLog fastColorizedLog)
            {
                _Log = fastColorizedLog;
            }

            public Line[] ReadNewLines()
            {
                lock (_Log._Contents)
                {
                    if (_Offset > _Log._Contents.Count)
                        _Offset = 0;
                    var result = _Log._Contents.Skip(_Offset).ToArray();
                    _Offset = _Log._Contents.Count;
                    return result;
                }
            }
        }

        List<Line> _Contents = new List<Line>();

        public struct Line
        {
            public string Text;
            public Color Color;
            public SolidColorBrush Brush;
        }

        public int LineCount => _Contents.Count;
        public event EventHandler ContentsChanged;

        public void AppendLine(string line, Color color = default(Color))
        {
            lock (_Contents)
                _Contents.Add(new Line { Text = line, Color = color });
            ContentsChanged?.Invoke(this, EventArgs.Empty);
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            lock (_Contents)
                foreach (var line in _Contents)
                    sb.AppendLine(line.Text);
            return sb.ToString();
        }

        public void Export(List<string> result)
        {
            lock (_Contents)
            {
                foreach (var cl in _Contents)
                    result.Add(cl.Text);
            }
        }

        public void AppendLine(string line, SolidColorBrush brush)
        {
            lock (_Contents)
                _Contents.Add(new Line { Text = line, Brush = brush });
            ContentsChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Clear()
        {
            lock (_Contents)
                _Contents.Clear();
            ContentsChanged?.Invoke(this, EventArgs.Empty);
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
            List<Line> result = new List<Line>();

            lock (_Contents)
            {
                for (int i = first; i < first + count && i >= 0 && i < _Contents.Count; i++)
                    result.Add(_Contents[i]);
            }
            return result;
        }


        public void CopyToClipboard()
        {
            StringBuilder sb = new StringBuilder();

            lock(_Contents)
                foreach (var line in _Contents)
                    sb.AppendLine(line.Text);

            try
            {
                Clipboard.SetText(sb.ToString());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Failed to update Clipboard", MessageBoxButton.OK, MessageBoxImage.Stop);
            }
        }
    }
}
