using System;
using System.Threading;

/// <summary>
/// Lets one caller at a time into a section (ServiceHost's creation of the add-in, where code that
/// the add-in's constructor runs asks for the add-in again): Enter gives a scope that has Acquired
/// the section only when no other scope holds it; disposing an acquiring scope frees the section.
/// </summary>
internal class ReentrancyGuard
{
	int _held;

	public Scope Enter()
	{
		return new Scope(this, Interlocked.CompareExchange(ref _held, 1, 0) == 0);
	}

	public sealed class Scope : IDisposable
	{
		readonly ReentrancyGuard _owner;
		bool _acquired;

		internal Scope(ReentrancyGuard owner, bool acquired)
		{
			_owner = owner;
			_acquired = acquired;
		}

		public bool Acquired => _acquired;

		public void Dispose()
		{
			if (_acquired)
			{
				_acquired = false;
				Interlocked.Exchange(ref _owner._held, 0);
			}
		}
	}
}
