using System;
using System.Collections.Generic;
using System.Windows.Threading;

namespace Dravidor.GUI.Portable.Services
{
	/// <summary>
	/// Runs code on the UI thread of a GUI service.
	/// </summary>
	public class PortableInvoker : UiDispatcher
	{
		private readonly Dispatcher _Dispatcher;
		private readonly List<DispatcherOperation> _Queued = new List<DispatcherOperation>();

		public PortableInvoker(Dispatcher dispatcher)
		{
			_Dispatcher = dispatcher;
		}

		public override bool CheckAccess() => _Dispatcher.CheckAccess();

		/// <summary>
		/// Runs the function on the UI thread and waits for its result. Called on the UI thread,
		/// it runs at once.
		/// </summary>
		public T Invoke<T>(Func<T> func)
		{
			if (_Dispatcher.CheckAccess())
				return func();
			return _Dispatcher.Invoke(func);
		}

		public void Invoke(Action action)
		{
			if (_Dispatcher.CheckAccess())
				action();
			else
				_Dispatcher.Invoke(action);
		}

		/// <summary>
		/// Queues the action on the UI thread and returns without waiting.
		/// </summary>
		public void BeginInvoke(Action action) => Queue(_Dispatcher.BeginInvoke(action));

		protected override void BeginInvoke(Action action, DispatchPriority priority) => Queue(_Dispatcher.BeginInvoke(action, PortableCrossThreadInvoker.ToDispatcherPriority(priority)));

		private void Queue(DispatcherOperation operation)
		{
			lock (_Queued)
			{
				_Queued.RemoveAll(op => op.Status != DispatcherOperationStatus.Pending);
				_Queued.Add(operation);
			}
		}

		/// <summary>
		/// Drops the queued actions that have not run yet (an AI session clears its progress so).
		/// </summary>
		public void CancelPendingActions()
		{
			DispatcherOperation[] queued;
			lock (_Queued)
			{
				queued = _Queued.ToArray();
				_Queued.Clear();
			}
			foreach (var op in queued)
				if (op.Status == DispatcherOperationStatus.Pending)
					op.Abort();
		}

		protected override object Invoke(Func<object> func) => Invoke<object>(func);
	}
}
