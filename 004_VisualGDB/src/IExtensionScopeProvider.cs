/*
 * Contract that opens a disposable scope around an extension provider whose extension type must
 * itself be disposable.
 */
using System;
using VisualGDBExtensibility;

public interface IExtensionScopeProvider<TAggregateExtension,TExtension> where TExtension : IDisposable
{
    IDisposable BeginScope(IExtensionProvider<TAggregateExtension, TExtension> provider);
}
