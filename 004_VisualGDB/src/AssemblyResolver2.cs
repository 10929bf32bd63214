/*
 * Maps assembly names to DLL files found on disk and, after the first successful registration,
 * hooks the current AppDomain's AssemblyResolve event to load those files on demand.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;

public class AssemblyResolver2
{
	/// <summary>
	/// Guards against attaching the resolve handler more than once when several paths are
	/// registered.
	/// </summary>
	private bool _handlerRegistered = false;
	private Dictionary<string, string> _assemblyPaths = new Dictionary<string, string>();

	public void RegisterAssemblyDirectory(string assemblyName, System.Reflection.Assembly referenceAssembly)
	{
		if (referenceAssembly != null && referenceAssembly.Location != null)
			RegisterAssemblyPath(assemblyName, System.IO.Path.GetDirectoryName(referenceAssembly.Location));
	}

	public void RegisterAssemblyPath(string assemblyName, string directory)
	{
		if (directory == null)
			return;

		string fullPath = System.IO.Path.Combine(directory, assemblyName + ".dll");
		if (System.IO.File.Exists(fullPath))
		{
			// A later registration for the same name replaces the earlier path.
			this._assemblyPaths[assemblyName] = fullPath;
			if (!this._handlerRegistered)
			{
				System.AppDomain.CurrentDomain.AssemblyResolve += new System.ResolveEventHandler(this.OnAssemblyResolve);
				this._handlerRegistered = true;
			}
		}
	}

	private System.Reflection.Assembly OnAssemblyResolve(object sender, System.ResolveEventArgs args)
	{
		// A null key or an unregistered name returns null, leaving the load unresolved here.
		string shortName = KeyValueSplitter.GetPrefix(args.Name, ',', null);
		if (shortName != null && this._assemblyPaths.TryGetValue(shortName, out var path))
			return System.Reflection.Assembly.LoadFrom(path);
		else
			return null;
	}
}
