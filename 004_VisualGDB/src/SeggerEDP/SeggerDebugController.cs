using System;
using BSPEngine;

namespace SeggerEDP
{
	/// <summary>
	/// The J-Link debug method's controller as its settings screen uses it: the provider of the
	/// settings type that the host serializes.
	/// </summary>
	public class SeggerDebugController : ICustomSettingsTypeProvider
	{
		public Type[] SettingsObjectTypes => new[] { typeof(SeggerDebugSettings) };
	}
}
