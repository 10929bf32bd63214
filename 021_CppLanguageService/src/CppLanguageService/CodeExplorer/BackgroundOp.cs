using System;
using System.Threading;
using System.Windows.Threading;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// Work that runs off the UI thread and hands its result back to a dispatcher's thread (the
	/// globals view's semantic searches).
	/// </summary>
	public static class BackgroundOp
	{
		/// <summary>
		/// Runs work on a pool thread, then on the dispatcher's thread: completer with its result, or
		/// onError with what it threw (nothing when onError is null), and last, in both cases, done.
		/// </summary>
		public static void RunBackgroundOpWithInvokedCompleter<T>(Dispatcher dispatcher, Func<T> work, Action<T> completer, Action<Exception> onError, Action done)
		{
			ThreadPool.QueueUserWorkItem(_ =>
			{
				T result = default(T);
				Exception error = null;
				try
				{
					result = work();
				}
				catch (Exception ex)
				{
					error = ex;
				}
				dispatcher.BeginInvoke(new Action(() =>
				{
					try
					{
						if (error == null)
							completer(result);
						else
							onError?.Invoke(error);
					}
					finally
					{
						done?.Invoke();
					}
				}));
			});
		}
	}
}
