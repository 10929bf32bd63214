using System;

/// <summary>
/// Attribute that carries a name, such as the settings category of a class.
/// </summary>
public abstract class NamedAttributeBase : Attribute
{
    public string Name { get; }

    protected NamedAttributeBase(string name)
    {
        Name = name;
    }
}
