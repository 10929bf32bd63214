/*
 * Attribute carrying one integer version, allowed at most once per module and not inherited.
 */
using System;

[Marker]
[AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
internal sealed class ModuleVersionAttribute : Attribute
{
    public readonly int Version;

    public ModuleVersionAttribute(int version)
    {
        this.Version = version;
    }
}
