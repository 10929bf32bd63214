using System;

namespace ObjectSystemTypes
{
	/// <summary>
	/// A window whose size changes can be followed without knowing its toolkit.
	/// </summary>
	public interface IGenericWindow
	{
		event EventHandler Resize;
	}
}
