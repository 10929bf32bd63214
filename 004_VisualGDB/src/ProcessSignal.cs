using System.Threading;
using ZalmeZa.Building;

/// <summary>
/// Collects the output and exit code of one command and signals finishedEvent when the session
/// ends.
/// </summary>
public class ProcessSignal : ILineListener
{
  public int exitCode;
  bool _keepMainThreadAlive;
  OutputLineHandler _handler;
  public ManualResetEvent finishedEvent = new ManualResetEvent(false);

  public ProcessSignal(OutputLineHandler handler, bool keepMainThreadAlive)
  {
    this._handler = handler;
    this._keepMainThreadAlive = keepMainThreadAlive;
  }

  public void LineReceived(CommandChannel runner, SwitchState type, string line)
  {
    if(line != null)
      _handler?.Invoke(line, type == 0 ? OutputLineType.Error : OutputLineType.Verbose);
  }

  public void SessionTerminated(CommandChannel runner, int? code)
  {
    if(code.HasValue)
      exitCode = code.Value;
    else
      exitCode = -1;

    // The event is set before any disposal, so a waiting caller is released even if Dispose
    // blocks.
    finishedEvent.Set();

    // Background sessions have no owner waiting on them. Disposal therefore happens here, on a
    // separate thread, with errors ignored.
    if(_keepMainThreadAlive)
      new Thread(() =>
      {
        try { runner.Dispose(); } catch { }
      }).Start();
  }
}
