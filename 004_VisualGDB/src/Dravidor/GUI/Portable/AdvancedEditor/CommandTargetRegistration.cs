using System;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// A document's command target registered with the host's command routing; disposing it
	/// unregisters the target (once).
	/// </summary>
	public sealed class CommandTargetRegistration : IDisposable
	{
		Action _Unregister;

		public CommandTargetRegistration(Action unregister)
		{
			_Unregister = unregister;
		}

		public void Dispose()
		{
			var unregister = _Unregister;
			_Unregister = null;
			unregister?.Invoke();
		}
	}
}
