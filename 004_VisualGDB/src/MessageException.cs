/*
 * Defines an internal exception whose Message is the text passed to its constructor.
 */
using System;

internal class MessageException : Exception
{
    public MessageException(string Details) : base(Details) {}
}
