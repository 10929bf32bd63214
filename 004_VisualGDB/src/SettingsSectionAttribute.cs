using System;

/// <summary>
/// Marks a field of a settings class that holds a nested group of settings, stored as one
/// section.
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, Inherited = true)]
public sealed class SettingsSectionAttribute : Attribute
{
}
