using System;

/// <summary>
/// An object that extensions can attach to. Disposing the handle that BeginExtension returns
/// detaches the extension again.
/// </summary>
public interface IExtensionScope<TExtension> : IDisposable
{
	IDisposable BeginExtension(TExtension extension);
}
