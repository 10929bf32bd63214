/*
 * Builds an extension from an aggregate; the constraint requires TExtension to implement
 * IDisposable.
 */
using System;

public interface IExtensionProvider<TAggregateExtension, TExtension> where TExtension : IDisposable
{
	TExtension Extend(TAggregateExtension aggregate);
}
