using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// An event of an editor document whose handlers choose the thread they run on.
/// </summary>
public class EditorEvent<TSender, TArgs> where TArgs : EventArgs
{
	readonly List<KeyValuePair<ArgsEventHandler<TSender, TArgs>, HandlerOptions>> _Handlers = new List<KeyValuePair<ArgsEventHandler<TSender, TArgs>, HandlerOptions>>();

	public void Subscribe(ArgsEventHandler<TSender, TArgs> handler, HandlerOptions options)
	{
		lock (_Handlers)
			_Handlers.Add(new KeyValuePair<ArgsEventHandler<TSender, TArgs>, HandlerOptions>(handler, options));
	}

	/// <summary>
	/// False when the handler was not subscribed.
	/// </summary>
	public bool TryUnsubscribe(ArgsEventHandler<TSender, TArgs> handler)
	{
		lock (_Handlers)
		{
			int index = _Handlers.FindIndex(h => h.Key == handler);
			if (index < 0)
				return false;
			_Handlers.RemoveAt(index);
			return true;
		}
	}

	public void Raise(TSender sender, TArgs args)
	{
		KeyValuePair<ArgsEventHandler<TSender, TArgs>, HandlerOptions>[] handlers;
		lock (_Handlers)
			handlers = _Handlers.ToArray();

		foreach (var h in handlers)
		{
			var handler = h.Key;
			if (h.Value == HandlerOptions.WorkThread)
				ThreadPool.QueueUserWorkItem(_ => handler(sender, args));
			else
				InvokeOnGuiThread(handler, sender, args);
		}
	}

	// Kept apart from Raise: a method that names a WPF type cannot run without WPF (the command
	// line under Mono), and an event with no GUI-thread handler never gets here.
	static void InvokeOnGuiThread(ArgsEventHandler<TSender, TArgs> handler, TSender sender, TArgs args)
	{
		var dispatcher = System.Windows.Application.Current?.Dispatcher;
		if (dispatcher == null || dispatcher.CheckAccess())
			handler(sender, args);
		else
			dispatcher.BeginInvoke(handler, sender, args);
	}
}
