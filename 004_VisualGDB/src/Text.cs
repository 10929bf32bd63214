/*
 * Exception types for debug session failures, with a subtype for configuration errors.
 */
using System;

public class DebugSessionException : Exception
{
   public DebugSessionException(string message) : base(message)
   { }
}

public class DebugSessionConfigException : DebugSessionException
{
   public DebugSessionConfigException(string message) : base(message)
   { }
}
