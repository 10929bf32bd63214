/*
 * Shows a colorized log in a rich text box by appending only the lines its reader has not yet
 * returned. New text arrives through the log's change event, which is queued onto the dispatcher
 * and capped per timer tick, and through a 300 ms timer that resets the cap and picks up anything
 * skipped. A log is attached or detached whenever the data context or visibility changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using VisualGDB.GUI.WPF;
using Dravidor.GUI.WPF.Text;

namespace Dravidor.GUI.WPF.Controls.Specialized {
	/// <summary>
	/// Interaction logic for FastLogTextBox.xaml
	/// </summary>
	public partial class FastLogTextBox : RichTextBox {
		/// <summary>
		/// Counts change events since the last tick, incremented atomically; once it passes
		/// MaxUpdatesPerTick, the 11th and later events in a tick queue nothing until the timer
		/// resets it.
		/// </summary>
		private int _UpdatesSinceLastTick;
		private FastColorizedLog _Log;
		private FastColorizedLog.Reader _Reader;
		private DispatcherTimer _Timer;
		private const int MaxUpdatesPerTick = 10;

		public FastLogTextBox() {
			InitializeComponent();
			_Timer = new DispatcherTimer() {
				Interval = TimeSpan.FromMilliseconds(300),
				IsEnabled = true,
			};

			_Timer.Tick += _Timer_Tick;
		}

		private void _Timer_Tick(object sender, EventArgs e) {
			_UpdatesSinceLastTick = 0;
			AppendPendingLines();
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e) {
			if (e.Property == DataContextProperty || e.Property == IsVisibleProperty) {
				// A hidden control also drops its log, since newContext becomes null, so showing
				// it again rebuilds all text from a fresh reader.
				_Timer.IsEnabled = IsVisible;

				var newContext = IsVisible ? (DataContext as FastColorizedLog) : null;
				if (newContext != _Log) {
					if (_Log != null)
						_Log.ContentsChanged -= _Log_ContentsChanged;

					_Log = newContext;
					// Clearing before the new reader is created keeps the new log's lines from
					// landing after the old log's text.
					Document.Blocks.Clear();
					_Reader = newContext?.CreateReader();

					if (_Log != null)
						_Log.ContentsChanged += _Log_ContentsChanged;

					if (IsVisible)
						AppendPendingLines();
				}
			}

			base.OnPropertyChanged(e);
		}

		private void _Log_ContentsChanged(object sender, EventArgs e) {
			if (Interlocked.Increment(ref _UpdatesSinceLastTick) > MaxUpdatesPerTick)
				return;
			Dispatcher.BeginInvoke(new ThreadStart(AppendPendingLines));
		}

		private void AppendPendingLines() {
			try {
				var lines = _Reader?.ReadNewLines();
				if (lines == null || lines.Length == 0) {
					// With nothing new to read, an empty log still clears the display so that
					// clearing the log shows as blank.
					if (_Log?.IsEmpty() ?? false)
						Document.Blocks.Clear();
					return;
				}

				var lastParagraph = Document.Blocks.LastOrDefault() as Paragraph;
				if (lastParagraph == null) {
					lastParagraph = new Paragraph();
					Document.Blocks.Add(lastParagraph);
				}

				// Every line becomes a Run plus a LineBreak in one shared paragraph; an explicit
				// brush wins over the color.
				lastParagraph.Inlines.AddRange(lines.SelectMany(l => new Inline[] {
					new Run() {
						Text = l.Text,
						Foreground = l.Brush ?? ColorToBrush(l.Color),
					},

					new LineBreak(),
				}));

				ScrollToEnd();
			} catch { }
		}

		private Brush ColorToBrush(Color color) {
			// A default color falls back to the control's own foreground.
			if (color == default(Color))
				return Foreground;

			return new SolidColorBrush(color);
		}
	}
}
