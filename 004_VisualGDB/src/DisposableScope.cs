/*
 * Wrap puts an IDisposable in a guard that disposes it in a using block unless Release is called
 * first. A null object yields a null guard.
 */
using System;

public class DisposableScope
{
	public static ScopeGuard<Ty> Wrap<Ty>(Ty obj) where Ty : IDisposable
	{
		if (obj != null)
			return new ScopeGuard<Ty>(obj);
		return null;
	}

	public DisposableScope()
	{
	}

	public class ScopeGuard<Ty> : IDisposable where Ty : IDisposable
	{
		public Ty Value { get; private set; }

		public ScopeGuard(Ty value)
		{
			Value = value;
		}

		public void Dispose()
		{
			Ty obj = Value;
			if (obj == null)
				return;
			obj.Dispose();
		}

		/// <summary>
		/// After Release, Value is default, so Dispose does nothing and the caller owns the object.
		/// </summary>
		public Ty Release()
		{
			Ty obj = Value;
			Value = default(Ty);
			return obj;
		}
	}
}
