/*
 * Declares an internal timestamp with an object value, a text label and the milliseconds elapsed
 * relative to another timestamp.
 */
using Dravidor;

internal interface ITimeStamp
{
    object AsNumber { get; }
    string TimeLabel { get; }

    double MillisecondsElapsedFrom(ITimeStamp other);
}
