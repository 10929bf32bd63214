/*
 * Shows a FastColorizedLog taken from the DataContext as colored lines in a RichTextBox while the
 * control is visible. A log change only asks a throttling updater for an update, and the updater
 * later calls AppendPendingLines. That method pulls just the lines the reader has not yet
 * returned, appends them to the last paragraph, and scrolls to the end. Hiding the control or
 * changing the DataContext detaches from the log and clears the document, and showing it again
 * starts over with a new reader.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MeldeTia.Threading;
using Dravidor.GUI.Portable;
using Dravidor.GUI.WPF.Text;

namespace Dravidor.GUI.WPF.Controls.Specialized
{
	[Obfuscation(Exclude = true)]
	public partial class FastLogTextBox : RichTextBox
	{
		private readonly IThrottlingGUIUpdater _Updater;
		public FastLogTextBox()
		{
			InitializeComponent();
			_Updater = ((CrossThreadInvoker)new PortableCrossThreadInvoker()).CreateThrottlingGUIUpdater(300, 10, AppendPendingLines);
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            if (e.Property == DataContextProperty || e.Property == IsVisibleProperty)
            {
                // While the control is hidden the log is treated as absent, so a hidden control
                // keeps no subscription and an empty document.
                var newLog = IsVisible ? DataContext as FastColorizedLog : null;
                if (newLog != _Log)
                {
                    if (_Log != null)
                        _Log.ContentsChanged -= _Log_ContentsChanged;
                    _Log = newLog;
                    // The document is emptied before the new reader is created, so the lines that
                    // reader returns are not appended after text from the previous log.
                    Document.Blocks.Clear();
                    _Reader = newLog?.CreateReader();
                    if (_Log != null)
                        _Log.ContentsChanged += _Log_ContentsChanged;
                    if (IsVisible)
                        AppendPendingLines();
                }
            }

            base.OnPropertyChanged(e);
        }

        FastColorizedLog _Log;

	    void _Log_ContentsChanged(object sender, EventArgs e)
	    {
	        // This only requests the update; lines are appended when the updater calls
	        // AppendPendingLines, not inside this handler.
	        _Updater.RequestUpdate(false);
	    }


		FastColorizedLog.Reader _Reader;

        void AppendPendingLines()
		{
			try
			{
				var newLines = _Reader?.ReadNewLines();
				if (newLines == null || newLines.Length == 0)
                {
                    // No new lines together with an empty log means the log was cleared, so the
                    // displayed text is dropped as well.
                    if (_Log?.IsEmpty() ?? false)
                        Document.Blocks.Clear();
                    return;
                }

				var par = Document.Blocks.LastOrDefault() as Paragraph;
				if (par == null)
				{
					par = new Paragraph();
					Document.Blocks.Add(par);
				}

				// Each line becomes a Run followed by a LineBreak, all in one paragraph, and the
				// line's own Brush takes precedence over its Color.
				par.Inlines.AddRange(newLines.SelectMany(l => new Inline[] {new Run {Text = l.Text, Foreground = l.Brush ?? ColorToBrush(l.Color)}, new LineBreak()}));
                this.ScrollToEnd();
			}
			catch
			{
			}
		}

		private Brush ColorToBrush(Color color)
		{
			// The default Color value falls back to the control's Foreground, and any other color
			// gets a new brush for each line.
			if (color == default(Color))
				return Foreground;
			return new SolidColorBrush(color);

		}
	}
}
