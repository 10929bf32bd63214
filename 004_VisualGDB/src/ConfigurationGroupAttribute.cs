using System;

/// <summary>
/// Names the group of the configuration under which a settings class is stored.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
public sealed class ConfigurationGroupAttribute : Attribute
{
	public readonly string Name;

	public ConfigurationGroupAttribute(string name)
	{
		Name = name;
	}
}
