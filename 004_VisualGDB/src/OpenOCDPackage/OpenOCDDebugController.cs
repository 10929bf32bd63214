using System;
using BSPEngine;

namespace OpenOCDPackage
{
	/// <summary>
	/// The OpenOCD debug method's controller as its settings screen uses it: the provider of the
	/// settings type that the host serializes, and the OpenOCD command that sets the adapter speed.
	/// </summary>
	public class OpenOCDDebugController : ICustomSettingsTypeProvider, IOpenOCDDebugController
	{
		public Type[] SettingsObjectTypes => new[] { typeof(OpenOCDSettings) };

		public string AdapterSpeedCommand => "adapter speed";
	}
}
