/*
 * Shows a GDBTimeoutContext while a GDB command is stuck and lets the user abort the command, stop
 * the session, ping GDB or answer yes or no. A 200 ms timer refreshes the context and checks
 * whether the command has finished or the ShouldTerminateNow callback has reached a decision.
 * Every outcome goes through ProcessDecision, which writes the decision into the context and
 * raises DecisionMade for the host to close the control. The timer runs from construction until
 * Dispose.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using VisualGDBExtensibility;

namespace VisualGDB.Common_GUI.WPF
{
  /// <summary>
  /// Interaction logic for GDBTimeoutControl.xaml
  /// </summary>
  public partial class GDBTimeoutControl : UserControl, IDisposable
  {
    DispatcherTimer _Timer;

    public GDBTimeoutControl()
    {
      InitializeComponent();

      _Timer = new DispatcherTimer();
      _Timer.Tick += _Timer_Tick;
      _Timer.Interval = TimeSpan.FromMilliseconds(200);
      _Timer.Start();
    }

    public GDBTimeoutContext Context
    {
      get { return DataContext as GDBTimeoutContext; }
      set { DataContext = value; }
    }

    void _Timer_Tick(object sender, EventArgs e)
    {
      // Hidden controls do no polling, so neither the context nor the callback is touched while
      // the control is not shown.
      if (IsVisible)
      {
        GDBTimeoutContext ctx = Context;
        ctx?.UpdateState();

        // Zero-timeout check that does not block the UI thread; once the command finishes, the
        // wait ends with a None decision.
        if (ctx?.CompletedEvent?.WaitOne(0, false) == true)
        {
          ProcessDecision(GDBController.GDBTimeoutDecision.None);
          return;
        }

        GDBController.GDBTimeoutDecision decision = ctx?.ShouldTerminateNow?.Invoke() ?? GDBController.GDBTimeoutDecision.None;
        if (decision != GDBController.GDBTimeoutDecision.None)
          ProcessDecision(decision);
      }
    }

    private void AbortCommand_Click(object sender, RoutedEventArgs e)
    {
      ProcessDecision(GDBController.GDBTimeoutDecision.AbortCommand);

    }

    private void StopDebugging_Click(object sender, RoutedEventArgs e)
    {
      ProcessDecision(GDBController.GDBTimeoutDecision.StopSession);
    }

    private void PingGDB_Click(object sender, RoutedEventArgs e)
    {
      // Pinging, like the yes and no buttons below, only prods GDB and makes no decision, so the
      // control stays open.
      Context?.Ping(null);
    }

    /// <summary>
    /// The decision is stored before DecisionMade is raised, so handlers can read it from the
    /// context; the event is raised even with no context.
    /// </summary>
    void ProcessDecision(GDBController.GDBTimeoutDecision decision)
    {
      GDBTimeoutContext ctx = Context;
      if (ctx != null)
        ctx.Decision = decision;

      DecisionMade?.Invoke(this, new RoutedEventArgs());
    }

    public event RoutedEventHandler DecisionMade;

    private void Help_Click(object sender, RoutedEventArgs e)
    {
      string command = Context?.CommandName ?? "";

      // Break-in timeouts open a built-in help article; other commands open a web page with the
      // text after the command's first space passed URL-escaped.
      if ((Context?.Type ?? GDBTimeoutType.NormalCommand) == GDBTimeoutType.BreakIn)
        ProgressDialogs.ShowKBArticle(ProgressDialogs.ProgressSettings.DebuggerFreezes);
      else
        System.Diagnostics.Process.Start("http://kb.example/KB/?ProblemID=frozen&command=" + Uri.EscapeDataString(PathSplitter.GetTextAfterFirst(command, ' ', command) ?? ""));
    }

    /// <summary>
    /// Stops the timer so it no longer polls the context; calling it again does nothing.
    /// </summary>
    public void Dispose()
    {
      if (_Timer != null)
      {
        _Timer.Stop();
        _Timer = null;
      }
    }

    public Brush ButtonPanelBackground
    {
      get { return (Brush)GetValue(ButtonPanelBackgroundProperty); }
      set { SetValue(ButtonPanelBackgroundProperty, value); }
    }
    public static readonly DependencyProperty ButtonPanelBackgroundProperty = DependencyProperty.Register("ButtonPanelBackground", typeof(Brush), typeof(GDBTimeoutControl), new PropertyMetadata(null));
    private void Yes_Click(object sender, RoutedEventArgs e)
    {
        Context?.Ping("y");
    }

    private void No_Click(object sender, RoutedEventArgs e)
    {
        Context?.Ping("n");
    }
  }
}
