/*
 * Extension helpers on ConnectionInfo for searching a series whose X values rise in order but may
 * contain NaN entries. FindLastIndexBelow is a binary search; when it lands on a NaN X, it uses
 * GetNonNaNValueAndIndex to take the nearest valid entry inside the current window instead.
 * GetValueRange uses that search to start its scan just before the visible area, then gathers the
 * Y extremes. FindNearestValidIndex and GetPoint are standalone lookups by index.
 */
using System;
using System.Linq;
using GardaTec.Graphs;
using GardaTec.Graphs.Backend;

/// <summary>
/// Helper methods for locating points and value ranges in a series
/// </summary>
public static class SeriesExtensions
{
    /// <summary>
    /// Gets the point at the specified index of the series
    /// </summary>
    public static DataPoint GetPoint(this ConnectionInfo series, int index)
    {
        return new DataPoint(series.GetX(index), series.GetY(index));
    }

    /// <summary>
    /// Find the next non-NaN time series value.
    /// </summary>
    /// <param name="series">TimeSeries series</param>
    /// <param name="indexFrom">Index to start at</param>
    /// <param name="sign">+1 to move right, -1 to move left</param>
    /// <param name="valueAtIndexFrom">Found value</param>
    /// <returns>Index of the found value or -1 if not found</returns>
    public static int FindNearestValidIndex(this ConnectionInfo series, int indexFrom, int sign, out double valueAtIndexFrom)
    {
        // Any positive sign moves right; zero or a negative sign moves left. The search begins one
        // step away, so indexFrom itself is never returned, and the value reported is the X, not
        // the Y.
        var dir = sign > 0 ? 1 : -1;
        var len = series.Length;
        var pos = indexFrom + dir;
        while (pos >= 0 && pos < len)
        {
            valueAtIndexFrom = series.GetX(pos);
            if (!double.IsNaN(valueAtIndexFrom))
                return pos;
            pos += dir;
        }
        valueAtIndexFrom = double.NaN;
        return -1;
    }

    /// <summary>
    /// Probes index, then index+1, index-1, index+2, index-2 and so on, skipping positions outside
    /// first..last, and stops once both sides have left the window; for index 5 in 3..6 it tries 5,
    /// 6, 4, 3.
    /// </summary>
    static bool GetNonNaNValueAndIndex(ConnectionInfo series, int index, int first, int last, out DataPoint point, out int validIndex)
    {
        for (int i = 0;; i++)
        {
            int sub = index + i;
            if (sub >= first && sub <= last)
            {
                var value = series.GetX(sub);
                if (!double.IsNaN(value))
                {
                    point = new DataPoint(value, series.GetY(sub));
                    validIndex = sub;
                    return true;
                }
            }

            if (i > 0)
            {
                sub = index - i;
                if (sub >= first && sub <= last)
                {
                    var value = series.GetX(sub);
                    if (!double.IsNaN(value))
                    {
                        point = new DataPoint(value, series.GetY(sub));
                        validIndex = sub;
                        return true;
                    }
                }
            }

            if (index + i > last && index - i < first)
                break;
        }

        point = new DataPoint();
        validIndex = -1;
        return false;
    }

    /// <summary>
    /// Find the highest index of the timestamp that is strictly less than the specified value
    /// </summary>
    public static int FindLastIndexBelow(this ConnectionInfo series, double timestamp)
    {
        var count = series.Length;
        if (count == 0)
            return -1;

        var first = 0;
        var last = count - 1;

        var ret = -1;

        while (first <= last)
        {
            var index = first + (last - first)/2;
            DataPoint point;
            int validIndex;
            if (!GetNonNaNValueAndIndex(series, index, first, last, out point, out validIndex))
                break;

            // The window is narrowed around index, not validIndex, so a NaN probe still halves the
            // range. Example: X = {1, NaN, 3, 5} with timestamp 4 probes index 1 and takes entry 2
            // (X 3), then probes 2, then 3 (X 5, not below), and returns 2.
            if (point.X < timestamp)
            {
                ret = validIndex;
                first = index + 1;
            }
            else
                last = index - 1;
        }
        return ret;
    }

    /// <summary>
    /// Get the minimum and maximum time series values in the specified area
    /// </summary>
    public static ValueRange? GetValueRange(this ConnectionInfo series, ValueRange visibleArea)
    {
        var min = double.MaxValue; var max = double.MinValue;
        var dataValid = false;
        var startEdgePointValid = false;

        // Holds the most recent point before visibleArea.Min with both X and Y valid; it is
        // counted once the scan reaches the visible area, so the value just before the left edge
        // is included.
        DataPoint? startEdgeIndex = null;

        // Starts at the last point below Min, or at 0 when there is none.
        for (var pos = Math.Max(0, FindLastIndexBelow(series, visibleArea.Min)); pos < series.Length; pos++)
        {
            var nextTimestamp = series.GetX(pos);
            if(double.IsNaN(nextTimestamp))
                continue;

            if (!startEdgePointValid)
            {
                if (nextTimestamp < visibleArea.Min)
                {
                    var nextValue = series.GetY(pos);
                    if (double.IsNaN(nextValue))
                        continue;

                    startEdgeIndex = new DataPoint(nextTimestamp, nextValue);
                    continue;
                }
                else
                {
                    startEdgePointValid = true;
                    if (startEdgeIndex != null)
                    {
                        var v = startEdgeIndex.Value;
                        if (v.Y < min)
                            min = v.Y;
                        if (v.Y > max)
                            max = v.Y;
                        dataValid = true;
                    }
                }
            }

            var nextValue1 = series.GetY(pos);
            if (double.IsNaN(nextValue1))
                continue;

            if (nextValue1 < min)
                min = nextValue1;
            if (nextValue1 > max)
                max = nextValue1;

            dataValid = true;

            // The first point past Max is still counted before the scan stops; a point there whose
            // Y is NaN skips this check, so the scan runs on to the next valid one.
            if (nextTimestamp > visibleArea.Max)
                break;
        }

        // Null both when nothing valid was counted, for instance when every point lies before Min,
        // and when all counted values are equal, so a flat series gives no range.
        if (!dataValid || min == max)
            return null;
        return new ValueRange(min, max);
    }
}
