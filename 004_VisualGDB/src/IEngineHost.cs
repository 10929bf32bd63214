/*
 * Disposable host component that exposes its ProjectContext through the Host property.
 */
using System;

internal interface IEngineHost : IHostComponent, IDisposable
{
	ProjectContext Host { get; }
}
