using System;

/// <summary>
/// An object whose settings ManagedPropertyPage edits: it hands out the IDE's service provider
/// (for the property grid) and, for each page type, the object that the page shows.
/// </summary>
internal interface IManagedPropertyHost
{
    Microsoft.VisualStudio.OLE.Interop.IServiceProvider ServiceProvider { get; }

    object GetService(Type serviceType);
}
