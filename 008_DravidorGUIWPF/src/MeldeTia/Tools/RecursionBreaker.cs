using System;

namespace MeldeTia.Tools
{
	/// <summary>
	/// Stops a piece of code from re-entering itself: only the outermost EnsureNotRunningAlready()
	/// gets a handle with Proceed set, until that handle is disposed.
	/// </summary>
	public class RecursionBreaker
	{
		bool _Running;

		public Handle EnsureNotRunningAlready()
		{
			if (_Running)
				return new Handle(null);
			_Running = true;
			return new Handle(this);
		}

		public struct Handle : IDisposable
		{
			readonly RecursionBreaker _Owner;

			internal Handle(RecursionBreaker owner)
			{
				_Owner = owner;
			}

			public bool Proceed => _Owner != null;

			public void Dispose()
			{
				if (_Owner != null)
					_Owner._Running = false;
			}
		}
	}
}
