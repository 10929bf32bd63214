using System;

/// <summary>
/// Marks an accessor or method that does not change the state of its struct.
/// </summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, Inherited = false)]
public sealed class CodeMarkerAttribute : Attribute
{
}
