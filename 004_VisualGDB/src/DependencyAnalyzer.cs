using System;
using System.Threading;

/// <summary>
/// Runs a session's dependency analyses (AIChatView.DependencyAnalyzer) one after another on a
/// worker thread and gives the result of the newest one to the request context on the GUI thread;
/// the result of an analysis that a newer one has replaced is dropped.
/// </summary>
public class DependencyAnalyzer
{
	readonly UiDispatcher _Dispatcher;
	readonly Func<Workspace2> _Target;
	readonly object _Sync = new object();
	int _Generation;

	public DependencyAnalyzer(UiDispatcher dispatcher, Func<Workspace2> target)
	{
		_Dispatcher = dispatcher;
		_Target = target;
	}

	public void Run(DependencyAnalysisRequest request)
	{
		int generation = Interlocked.Increment(ref _Generation);
		ThreadPool.QueueUserWorkItem(_ =>
		{
			DependencyAnalysisRequest.Result result;
			lock (_Sync)
			{
				if (generation != _Generation)
					return;
				try
				{
					result = request.Run();
				}
				catch (Exception ex)
				{
					result = new DependencyAnalysisRequest.Result(default(PromptMetrics), ex.Message);
				}
			}

			Action apply = () =>
			{
				if (generation == _Generation)
					_Target()?.SetPromptState(result.Metrics, result.PromptSummary);
			};
			if (_Dispatcher != null)
				_Dispatcher.InvokeAsync(apply);
			else
				apply();
		});
	}
}
