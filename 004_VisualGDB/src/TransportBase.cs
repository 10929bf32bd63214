using System.Collections.Generic;
using System.Text;
using System.Threading;

/// <summary>
/// The common part of the programs and connections shown in a console (CommandArgs2): it keeps
/// everything the program has printed and knows whether it still runs. Subclasses report their
/// output and their end.
/// </summary>
public abstract class TransportBase
{
	readonly StringBuilder _AllText = new StringBuilder();
	readonly ManualResetEvent _Exited = new ManualResetEvent(false);

	/// <summary>
	/// Everything reported so far, standard output and errors in the order they came.
	/// </summary>
	public string AllText
	{
		get
		{
			lock (_AllText)
				return _AllText.ToString();
		}
	}

	public bool IsRunning => !_Exited.WaitOne(0);

	/// <summary>
	/// Signaled once the program has ended, for waiting on it together with other handles.
	/// </summary>
	public WaitHandle Event => _Exited;

	readonly List<ITestSession> _Listeners = new List<ITestSession>();

	public void AddListener(ITestSession listener)
	{
		lock (_Listeners)
			_Listeners.Add(listener);
	}

	public void RemoveListener(ITestSession listener)
	{
		lock (_Listeners)
			_Listeners.Remove(listener);
	}

	ITestSession[] Listeners
	{
		get
		{
			lock (_Listeners)
				return _Listeners.ToArray();
		}
	}

	protected void ReportOutput(string text, bool isError)
	{
		if (string.IsNullOrEmpty(text))
			return;
		lock (_AllText)
			_AllText.Append(text);
		foreach (var listener in Listeners)
			listener.LogMessage(this, text);
	}

	/// <summary>
	/// The program has ended (with the exit code when it is known).
	/// </summary>
	protected void ReportExit(int? exitCode)
	{
		_Exited.Set();
		foreach (var listener in Listeners)
			listener.OnTimeoutChanged(this, exitCode);
	}
}
