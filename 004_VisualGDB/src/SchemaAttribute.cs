using System;

/// <summary>
/// Marks an enum whose values are part of a stored format; carries no data.
/// </summary>
[AttributeUsage(AttributeTargets.Enum)]
public sealed class SchemaAttribute : Attribute
{
}
