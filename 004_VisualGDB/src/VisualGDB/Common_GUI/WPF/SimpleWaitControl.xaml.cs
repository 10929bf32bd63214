/*
 * Polls a SimpleWaitContext on a timer, updates the progress bar and sets the context's
 * WaitConditionMet once the wait is over through cancel, completion or timeout. After that event
 * is set, ticks do nothing. A cancel button and a hyperlink add ways to act on the wait. Dispose
 * stops the timer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace VisualGDB.Common_GUI.WPF
{
  /// <summary>
  /// Interaction logic for SimpleWaitControl.xaml
  /// </summary>
  public partial class SimpleWaitControl : UserControl, IDisposable
  {
    DispatcherTimer _Timer;

    public SimpleWaitControl()
    {
      InitializeComponent();

      _Timer = new DispatcherTimer();
      _Timer.Tick += _Timer_Tick;
      // The context is read in the constructor, so with no DataContext set yet the interval is 200
      // ms.
      _Timer.Interval = TimeSpan.FromMilliseconds(Context?.ConditionCheckInterval ?? 200);
      _Timer.Start();
    }

    public SimpleWaitContext Context
    {
      get { return DataContext as SimpleWaitContext; }
      set { DataContext = value; }
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
      SimpleWaitContext context = Context;
      if (context == null)
        return;

      // The handler runs before CancelPressed is set; the tick run right after sets
      // WaitConditionMet at once instead of on the next timer interval.
      context.CancelHandler?.Invoke();
      context.CancelPressed = true;

      _Timer_Tick(sender, e);
    }

    void _Timer_Tick(object sender, EventArgs e)
    {
      SimpleWaitContext context = Context;
      // Once the event is set the wait is over, so later ticks do nothing.
      if (context == null || context.WaitConditionMet.WaitOne(0))
        return;

      if (context.CancelPressed || context.IsDone || context.TimedOut)
      {
        context.WaitConditionMet.Set();
        return;
      }

      // Without a time limit the progress bar is left as it is.
      if (context.TimeLimit != 0)
        progressBar.Value = context.Progress;
    }
    public static readonly DependencyProperty ButtonPanelBackgroundProperty = DependencyProperty.Register("ButtonPanelBackground", typeof(Brush), typeof(SimpleWaitControl), new PropertyMetadata(null));
    private void HyperlinkClicked(object sender, RoutedEventArgs e)
    {
      string target = Context?.HyperlinkTarget;
      if (target == null)
        return;

      if (target.StartsWith("http://") || target.StartsWith("https://"))
        System.Diagnostics.Process.Start(target);
    }
    public Brush ButtonPanelBackground
    {
      get { return (Brush)GetValue(ButtonPanelBackgroundProperty); }
      set { SetValue(ButtonPanelBackgroundProperty, value); }
    }

    public void Dispose()
    {
        if(_Timer != null)
        {
            _Timer.Stop();
            _Timer = null;
        }
    }
        
  }
}
