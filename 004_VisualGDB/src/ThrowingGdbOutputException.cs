using System;

/// <summary>
/// A GDB command failed; carries the result record and GDB's message.
/// </summary>
public class ThrowingGdbOutputException : Exception
{
    public readonly MiOutput.MiResponse Response;

    public ThrowingGdbOutputException(string message, MiOutput.MiResponse response)
        : base(response?.Results?.GetString("msg") != null ? message + ": " + response.Results.GetString("msg") : message)
    {
        Response = response;
    }
}
