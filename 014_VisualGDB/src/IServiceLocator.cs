/*
 * Pairs an OLE service provider with a lookup of services by Type.
 */
using System;

internal interface IServiceLocator
{
  Microsoft.VisualStudio.OLE.Interop.IServiceProvider ServiceProvider { get; }
  object GetService(Type serviceType);
}
