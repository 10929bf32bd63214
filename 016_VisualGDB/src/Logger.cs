using System;

/// <summary>
/// Loggers that a component can hand out without a log behind them. DevNull is the debug logger
/// of the language services that keep no log (Makefile, PIO): it is never active and drops what
/// is written to it.
/// </summary>
public static class Logger
{
	public static readonly ILogger DevNull = new NullLogger();

	sealed class NullLogger : ILogger
	{
		public bool IsActive => false;

		public void Log(string text, Constants flags = Constants.Default)
		{
		}

		public void LogException(Exception exception, string text = null, ProbeOptions options = ProbeOptions.None)
		{
		}

		public IOperationScope BeginOperation(string name, int id = -1, ScopeOptions options = ScopeOptions.None) => new EmptyScope();

		sealed class EmptyScope : IOperationScope
		{
			public void Dispose()
			{
			}
		}
	}
}
