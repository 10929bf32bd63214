using System;

/// <summary>
/// Thrown when text does not follow the syntax its parser expects.
/// </summary>
public class ParseException : Exception
{
    public ParseException(string message)
        : base(message)
    {
    }
}
