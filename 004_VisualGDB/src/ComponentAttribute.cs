using System;

/// <summary>
/// Marks an enum whose values name components of the program.
/// </summary>
[AttributeUsage(AttributeTargets.Enum)]
public class ComponentAttribute : Attribute
{
}
