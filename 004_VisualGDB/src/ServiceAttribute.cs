/*
 * Marks a class with a service name, handed to ModelNamespaceAttribute's constructor.
 */
using System;

#region XML Attributes

[AttributeUsage(AttributeTargets.Class)]
[ChunkMarker]
public class ServiceAttribute : ModelNamespaceAttribute
{
    public ServiceAttribute(string name)
        : base(name)
    {

    }
}
#endregion
