/*
 * Keeps a stack of open scopes, each described by a ScopeInfo and represented by a ScopeHandle.
 * PushScope creates the handle, which pushes itself onto the list, and then raises ScopeOpened so
 * listeners can set state or watch Disposed. CurrentScope reads the top entry. Disposing a handle
 * pops that handle and every scope pushed above it.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using System;
using System.Collections.Generic;
using System.Threading;

internal class ScopeStack
{
	private List<ScopeStack.ScopeHandle> scopes = new List<ScopeStack.ScopeHandle>();

	public event Action<ScopeStack.IScopeNotifier> ScopeOpened;

	public ScopeStack.IScopeHandle PushScope(Guid id, uint flags, uint kind, nint ownerHandle, nint contextHandle, SnippetViewFilter sink)
	{
		ScopeStack.ScopeInfo info = new ScopeStack.ScopeInfo(id, flags, kind, ownerHandle, contextHandle, sink);
		ScopeStack.ScopeHandle handle = new ScopeStack.ScopeHandle(this, info);
		// The handle is already on the stack at this point, so listeners calling CurrentScope get
		// its info.
		Action<ScopeStack.IScopeNotifier> action = this.ScopeOpened;
		if (action != null)
		{
			action(handle);
		}
		return handle;
	}

	public ScopeStack.ScopeInfo CurrentScope()
	{
		int count = this.scopes.Count;
		// Returns null when no scope is open.
		if (count == 0)
		{
			return null;
		}
		return this.scopes[count - 1].Info;
	}

	private class ScopeHandle : ScopeStack.IScopeNotifier, ScopeStack.IScopeHandle, IDisposable
	{
		private readonly ScopeStack.ScopeInfo info;

		private ScopeStack owner;

		private int disposed;

		public ScopeStack.ScopeInfo Info
		{
			get
			{
				return this.info;
			}
		}

		public ScopeHandle(ScopeStack owner, ScopeStack.ScopeInfo info)
		{
			this.owner = owner;
			this.info = info;
			this.owner.scopes.Add(this);
		}

		public event Action Disposed;

		/// <summary>
		/// Stays null until SetState is called.
		/// </summary>
		public int? State
		{
			get;
			private set;
		}

		public void Dispose()
		{
			// The exchange makes Dispose act only once; a second call neither pops entries nor
			// raises Disposed.
			if (Interlocked.Exchange(ref this.disposed, 1) == 0)
			{
				// Pops from the top until this handle is removed. Example: with A, B, C on the
				// stack, disposing B removes C and B and leaves A. A handle that is no longer on
				// the stack pops entries until the list is empty.
				while (this.owner.scopes.Count > 0)
				{
					ScopeStack.ScopeHandle j = this.owner.scopes[this.owner.scopes.Count - 1];
					this.owner.scopes.RemoveAt(this.owner.scopes.Count - 1);
					if (j == this)
					{
						break;
					}
				}
				Action action = this.Disposed;
				if (action != null)
				{
					action();
				}
			}
		}

		public void SetState(int state)
		{
			this.State = new int?(state);
		}
	}

	public class ScopeInfo
	{
		public CharacterInterceptResult Data;

		public char Tag;

		public bool IsActive;

		public readonly Guid Id;

		public readonly uint Flags;

		public readonly uint Kind;

		public readonly nint OwnerHandle;

		public readonly nint ContextHandle;

		public readonly SnippetViewFilter Sink;

		public ScopeInfo(Guid id, uint flags, uint kind, nint ownerHandle, nint contextHandle, SnippetViewFilter sink)
		{
			this.Id = id;
			this.Flags = flags;
			this.Kind = kind;
			this.OwnerHandle = ownerHandle;
			this.ContextHandle = contextHandle;
			this.Sink = sink;
		}
	}

	public interface IScopeNotifier : ScopeStack.IScopeHandle, IDisposable
	{
		void SetState(int state);

		event Action Disposed;
	}

	public interface IScopeHandle : IDisposable
	{
		ScopeStack.ScopeInfo Info
		{
			get;
		}

		int? State
		{
			get;
		}
	}
}
