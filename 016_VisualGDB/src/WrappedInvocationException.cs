using System;

/// <summary>
/// The IDE failed to do something with a file (DebugIntegration's document opening): the IDE's
/// own exception is kept as the inner one, and the message names the file.
/// </summary>
public class WrappedInvocationException : Exception
{
	public readonly string Path;

	public WrappedInvocationException(Exception inner, string path)
		: base($"Failed to open {path}: {inner.Message}", inner)
	{
		Path = path;
	}
}
