using System;

namespace MeldeTia.Tools
{
	/// <summary>
	/// Marks code that is running: IsActive is set while any scope from EnterScope is open
	/// (scopes nest), so a handler reached from inside can tell and leave its work alone.
	/// </summary>
	public class RecursionGuard
	{
		int _Depth;

		public bool IsActive => _Depth > 0;

		public IDisposable EnterScope()
		{
			_Depth++;
			return new ActionDisposable(() => _Depth--);
		}
	}
}
