using System;
using System.Windows.Threading;

/// <summary>
/// Dispatches to the WPF thread that created the invoker. Where a callback is set, synchronous
/// calls from other threads go through it instead (a host that has its own way to reach its GUI
/// thread).
/// </summary>
public class PortableCrossThreadInvoker : UiDispatcher
{
	readonly Dispatcher _Dispatcher = Dispatcher.CurrentDispatcher;

	public Action<Action> UIInvokeCallback;

	public override bool CheckAccess() => _Dispatcher.CheckAccess();

	protected override void BeginInvoke(Action aWhat, DispatchPriority priority)
	{
		_Dispatcher.BeginInvoke(aWhat, ToDispatcherPriority(priority));
	}

	internal static DispatcherPriority ToDispatcherPriority(DispatchPriority priority)
	{
		switch (priority)
		{
			case DispatchPriority.Background:
				return DispatcherPriority.Background;
			case DispatchPriority.NonInteractive:
				return DispatcherPriority.ApplicationIdle;
			default:
				return DispatcherPriority.Normal;
		}
	}

	protected override object Invoke(Func<object> aWhat)
	{
		if (_Dispatcher.CheckAccess())
			return aWhat();
		if (UIInvokeCallback == null)
			return _Dispatcher.Invoke(aWhat);

		object result = null;
		UIInvokeCallback(() => result = aWhat());
		return result;
	}
}
