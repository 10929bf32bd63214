using System;

/// <summary>
/// Marks a type as meant for the program's own use only, not for plug-ins or other callers.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
sealed class InternalUseOnlyAttribute : Attribute
{
}
