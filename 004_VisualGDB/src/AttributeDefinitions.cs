/*
 * Declares two empty marker attributes, one for classes and one for interfaces.
 */
using System;

[AttributeUsage(AttributeTargets.Class)]
public class PersistentStoreAttribute: Attribute
{
}

[AttributeUsage(AttributeTargets.Interface)]
public class InterfaceMarkerAttribute : Attribute
{
}
