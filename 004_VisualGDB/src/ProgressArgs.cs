using System;

/// <summary>
/// Raised by IToolchainProvider2.Changed when the remote file system it reads from has changed.
/// </summary>
public class ProgressArgs : EventArgs
{
}
