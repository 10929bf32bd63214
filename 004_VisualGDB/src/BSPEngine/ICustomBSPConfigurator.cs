using System;
using System.Collections.Generic;

namespace BSPEngine
{
	/// <summary>
	/// An editor of debug method settings kept as a plain dictionary of parameters.
	/// </summary>
	public interface ICustomBSPConfigurator
	{
		Dictionary<string, string> Configuration { get; set; }
		event EventHandler SettingsChanged;
	}
}
