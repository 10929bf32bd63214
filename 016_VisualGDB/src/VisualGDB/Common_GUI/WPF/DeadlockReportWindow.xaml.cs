using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;

namespace VisualGDB.Common_GUI.WPF
{
    /// <summary>
    /// Shown by the deadlock watchdog, on its own thread, while the UI thread does not respond: the
    /// UI thread's stack and how long it has been busy.
    /// </summary>
    public partial class DeadlockReportWindow : Window
    {
        public DeadlockReportWindow()
        {
            InitializeComponent();
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as Controller)?.Refresh();
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is Controller controller)
                Clipboard.SetText(controller.StackTraceText ?? "");
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public class Controller : INotifyPropertyChanged, IDisposable
        {
            private readonly IDeadlockInfoProvider _Provider;
            private readonly DispatcherTimer _Timer;
            private StackTrace _Trace;

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Made on the thread that shows the window: the timer that updates the busy time ticks
            /// on that thread's dispatcher.
            /// </summary>
            public Controller(StackTrace trace, IDeadlockInfoProvider provider)
            {
                _Trace = trace;
                _Provider = provider;
                _Timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _Timer.Tick += (s, e) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusText)));
                _Timer.Start();
            }

            public string StackTraceText => _Trace?.ToString() ?? "The stack of the UI thread could not be read.";

            public string StatusText => $"The UI thread has not processed messages for {(int)_Provider.LastActivityTime.ElapsedSeconds} seconds. Its current stack is shown below.";

            /// <summary>
            /// Takes the stack again; a stack that cannot be read keeps the previous one.
            /// </summary>
            public void Refresh()
            {
                StackTrace trace = _Provider.GetUpdatedStackTrace();
                if (trace != null)
                    _Trace = trace;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StackTraceText)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusText)));
            }

            public void Dispose()
            {
                _Timer.Stop();
            }
        }
    }
}
