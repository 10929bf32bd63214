/*
 * Keeps a stack of open scopes. Begin stores its arguments in a ScopeData, wraps that in a handle
 * that pushes itself onto the list, raises ScopeOpened and returns the handle. Current returns the
 * data of the most recently opened scope still on the list, or null. Disposing a handle pops
 * entries from the top, so scopes are meant to close in the reverse order of opening.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

class ScopeStack
{
	public event Action<IMutableScope> ScopeOpened;

	public IScope Begin(Guid id, uint flags, uint version, IntPtr handle, IntPtr context, SnippetViewFilter source)
	{
		var data = new ScopeData(id, flags, version, handle, context, source);
		var scope = new ScopeHandle(this, data);
		// Handlers run after the handle has pushed itself, so Current already returns this scope's
		// data inside the event.
		ScopeOpened?.Invoke(scope);
		return scope;
	}

	public ScopeData Current()
	{
		int count = _OpenScopes.Count;
		if (count == 0)
			return null;
		return _OpenScopes[count - 1].Data;
	}

	List<ScopeHandle> _OpenScopes = new List<ScopeHandle>();

	public class ScopeData
	{
		public readonly Guid Id;
		public readonly uint Flags;
		public readonly uint Version;
		public readonly IntPtr Handle;
		public readonly IntPtr Context;
		public readonly SnippetViewFilter Source;
		public bool IsClosed;
		public CommitResult Owner;
		public char Marker;

		public ScopeData(Guid id, uint flags, uint version, IntPtr handle, IntPtr context, SnippetViewFilter source)
		{
			Id = id;
			Flags = flags;
			Version = version;
			Handle = handle;
			Context = context;
			Source = source;
		}
	}

	class ScopeHandle : IMutableScope, IScope, IDisposable
	{
		readonly ScopeData _Data;
		ScopeStack _Stack;
		int _DisposeFlag;

		public ScopeData Data => _Data;

		public ScopeHandle(ScopeStack stack, ScopeData data)
		{
			_Stack = stack;
			_Data = data;
			_Stack._OpenScopes.Add(this);
		}

		public event Action Disposed;

		public int? Result { get; private set; }

		public void Dispose()
		{
			// Interlocked.Exchange lets only the first Dispose call pop entries and raise
			// Disposed; any repeat call returns at once.
			if (Interlocked.Exchange(ref _DisposeFlag, 1) != 0)
				return;

			// Entries are popped from the top until this handle is removed, so inner scopes still
			// open above it are discarded with it; if the handle is no longer in the list, the
			// loop empties the list.
			while (_Stack._OpenScopes.Count > 0)
			{
				var last = _Stack._OpenScopes[_Stack._OpenScopes.Count - 1];
				_Stack._OpenScopes.RemoveAt(_Stack._OpenScopes.Count - 1);
				if (last == this)
					break;
			}

			Disposed?.Invoke();
		}

		public void SetResult(int result)
		{
			Result = result;
		}
	}

	public interface IMutableScope : IScope, IDisposable
	{
		void SetResult(int result);
		event Action Disposed;
	}

	public interface IScope : IDisposable
	{
		ScopeData Data { get; }
		int? Result { get; }
	}
}
