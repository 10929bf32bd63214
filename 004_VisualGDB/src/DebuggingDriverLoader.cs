using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BSPEngine;

/// <summary>
/// Finds the tracing drivers (AppHost.ActionRunner.DriverLoader): the DebuggingDriver classes of
/// the plug-ins in the TracingDrivers folder, loaded once, like the project importers.
/// </summary>
public class DebuggingDriverLoader
{
	List<DebuggingDriver> _Drivers;

	/// <summary>
	/// The drivers that can carry the traced data of the program; defaultDriver is the first of
	/// them (null when there is none).
	/// </summary>
	public DebuggingDriver[] LoadDrivers(ElfBase image, out DebuggingDriver defaultDriver)
	{
		if (_Drivers == null)
			_Drivers = LoadPlugins();
		var result = _Drivers.Where(d => d.IsCompatibleWith(image)).ToArray();
		defaultDriver = result.FirstOrDefault();
		return result;
	}

	static List<DebuggingDriver> LoadPlugins()
	{
		LoadedBSP.LoadedDebugMethod.InstallAssemblyResolver();
		var result = new List<DebuggingDriver>();
		string dir = AppHost.LocateBSPFolder("TracingDrivers");
		if (!Directory.Exists(dir))
			return result;
		foreach (var file in Directory.GetFiles(dir, "*.dll"))
		{
			try
			{
				foreach (var type in Assembly.LoadFile(file).GetTypes())
					if (typeof(DebuggingDriver).IsAssignableFrom(type) && !type.IsAbstract)
						result.Add((DebuggingDriver)Activator.CreateInstance(type));
			}
			catch (Exception ex)
			{
				Diagnostics2.Log.Error(ex, "failed to load " + file);
			}
		}
		return result;
	}
}
