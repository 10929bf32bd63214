using System;

/// <summary>
/// Gives the tools of a class or the tool of a method a name prefix (joined with an underscore), such as "evaluate".
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class InstrumentAttribute : Attribute
{
	public readonly string Prefix;

	public InstrumentAttribute(string prefix)
	{
		Prefix = prefix;
	}
}
