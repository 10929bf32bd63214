using System;

/// <summary>
/// Another JSON key for a field or property. Reading tries it when the member's own name is
/// missing; writing uses it instead of the member's name only when UseForWriting is set (a null
/// Name then leaves the member out).
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
public class JsonNameAttribute : Attribute
{
	public readonly string Name;
	public readonly bool UseForWriting;

	public JsonNameAttribute(string name, bool useForWriting = false)
	{
		Name = name;
		UseForWriting = useForWriting;
	}
}
