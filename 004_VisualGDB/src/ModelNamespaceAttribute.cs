using System;

/// <summary>
/// Names the namespace that a class's serialized model lives under.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class ModelNamespaceAttribute : Attribute
{
    public readonly string Name;

    public ModelNamespaceAttribute(string name)
    {
        Name = name;
    }
}
