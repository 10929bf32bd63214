/*
 * Exception that carries only a message, passed straight to the base Exception.
 */
using System;

internal class ApiException : Exception
{
    public ApiException(string message)
        : base(message)
    {
    }
}
