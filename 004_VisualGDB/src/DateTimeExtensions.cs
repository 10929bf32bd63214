/*
 * Converts a DateTime to whole seconds since VisualGDBUtils.gccTimestampBaseTime, as a plain int
 * or as a clamped long.
 */
using System;

public static class DateTimeExtensions
{
    public static int ToUnixSeconds(this DateTime date)
    {
        return (int)(date - VisualGDBUtils.gccTimestampBaseTime).TotalSeconds;
    }

    public static long ToUnixSecondsLong(this DateTime date)
    {
        // Dates before the base time clamp to 0 instead of going negative.
        if (date < VisualGDBUtils.gccTimestampBaseTime)
            return 0;

        TimeSpan span = date - VisualGDBUtils.gccTimestampBaseTime;
        double s = span.TotalSeconds;
        if (s > Int64.MaxValue)
            return Int64.MaxValue;
        else
            return (long)s;
    }
}
