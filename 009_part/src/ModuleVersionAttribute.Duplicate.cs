/*
 * Defines an attribute, allowed once per module and not inherited, that records a single integer
 * version number on that module.
 */
using System;
using VisualGDB;

[Marker]
[AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
internal sealed class ModuleVersionAttribute : Attribute
{
	public readonly int Version;

	public ModuleVersionAttribute(int version)
	{
		Version = version;
	}
}
