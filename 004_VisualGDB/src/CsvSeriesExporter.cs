/*
 * Merges several chart series into one CSV table with a row for each distinct X value across the
 * series, and each column keeps its series' latest value until that series' next point. ExportCsv
 * moves a shared cursor, prevX, from one timestamp to the next. At each step, GetNextSeriesValue
 * advances a per-series index held in seriesIndices and returns the cell text plus the X at which
 * that series next changes. The smallest of those next X values becomes the next row time.
 */
using VisualGDBExpressions;
using MeldeTia.Text;
using GardaTec.Graphs.Backend;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// CSV writer that handles merging the values between intermediate time stamps.
/// </summary>
public class CsvSeriesExporter
{
    private readonly ChartSeries[] _Series;
    private readonly ValueFormattingOptions _Options;
    private readonly IGrapher _Converter;

    /// <summary>
    /// Initializes a new instance of the <see cref="CsvSeriesExporter"/> class.
    /// </summary>
    /// <param name="series">Series to combine</param>
    /// <param name="csvOptions">Options to format the values</param>
    /// <param name="converter">Optional converter of X values to time</param>
    public CsvSeriesExporter(ChartSeries[] series, ValueFormattingOptions csvOptions, IGrapher converter = null)
    {
        _Series = series;
        _Options = csvOptions;
        _Converter = converter;
    }

    /// <summary>
    /// One cell for one series at the current time: Text is null while the series has no point at
    /// or before Time, and NextTime is the X at which the cell may change, or double.MaxValue when
    /// it never will.
    /// </summary>
    private struct SampleValue
    {
        public readonly double Time;
        public readonly string Text;
        public readonly double NextTime;

        public SampleValue(double time, string text, double nextTime)
        {
            Time = time;
            Text = text;
            NextTime = nextTime;
        }
    }

    /// <summary>
    /// Moves pos forward to the last point whose X is at or below lastX, so calls with rising lastX
    /// scan each series once. Example with X = {1, 3}: lastX 0 gives null text and NextTime 1,
    /// lastX 1 gives point 0 with NextTime 3, and lastX 3 gives point 1 with NextTime
    /// double.MaxValue.
    /// </summary>
    private static SampleValue GetNextSeriesValue(ChartSeries series, int length, ref int pos, double lastX, ValueFormattingOptions options)
    {
        while (pos < length - 1 && series.GetX(pos + 1) <= lastX)
            pos++;

        if (length == 0)
            return new SampleValue(lastX, null, double.MaxValue);

        // With rising lastX this only holds before the series' first point; the cell stays empty
        // and that first X is reported as the time to look again.
        double nextIndexedX = series.GetX(pos), newX;
        if (lastX < nextIndexedX)
        {
            newX = nextIndexedX;
            return new SampleValue(nextIndexedX, null, newX);
        }
        else if (pos < length - 1)
            newX = series.GetX(pos + 1);
        else
            newX = double.MaxValue;

        // The series' own source text, formatted with the options, is preferred; the plotted Y
        // printed as plain text is the fallback.
        string newValue = series.GetSourceValueText(pos)?.AsTimeSeriesString(options);
        if (newValue == null)
            newValue = series.GetPoint(pos).Y.ToString();

        return new SampleValue(nextIndexedX, newValue, newX);
    }

    /// <summary>
    /// Writes the specified CSV file.
    /// </summary>
    /// <param name="csv">CSV file name.</param>
    /// <param name="min">minimum X to include in the output</param>
    /// <param name="max">maximum X to include in the output</param>
    public void ExportCsv(string csv, double? min = null, double? max = null)
    {
        var tmp = new List<SeriesColumn>();

        foreach (var _ in _Series)
        {
            if(_ == null)
                continue;
            var reader = _;
            var namedSeries = (object)_ as NamedSeries;
            var name = namedSeries != null ? namedSeries.Name : "???";
            tmp.Add(new SeriesColumn(name, reader));
        }

        if(tmp.Count == 0)
            return;

        using (var csvw = new CsvWriter(csv, CSVSeparatorType.Auto))
        {
            csvw.WriteRecord("Time", tmp.Select(x => x.Name));

            // Because the cursor starts at 0, the first pass mostly finds where each series
            // begins; points with X below 0 are stepped over, and the last one at or below 0
            // appears as the value at time 0.
            double prevX = 0;
            var seriesIndices = new int[tmp.Count];
            var format = new string[tmp.Count];

            while (true)
            {
                double minX = double.MaxValue;
                int present = 0;
                for (int i = 0; i < tmp.Count; i++)
                {
                    var csvValue = GetNextSeriesValue(tmp[i].Series, tmp[i].PointCount, ref seriesIndices[i], prevX, _Options);
                    format[i] = csvValue.Text ?? "";
                    if (format[i] != "")
                        present++;
                    // The next row time is the earliest upcoming change across all series.
                    if (csvValue.NextTime < minX)
                        minX = csvValue.NextTime;
                }

                // Out-of-range rows are only left unwritten; the walk still passes through them,
                // so carried-forward values are correct once min is reached.
                if(min != null)
                    if (prevX < min.Value)
                        present = 0;
                if(max != null)
                    if (prevX > max.Value)
                        present = 0;

                //No value can possibly be interesting here
                if(present > 0)
                {
                    string time;
                    if (_Converter != null)
                    {
                        // When the converter yields a time span, the column holds whole
                        // milliseconds truncated by the long cast; otherwise the raw X is printed.
                        TimeSpan? timeSpan = _Converter.ToTimeSpan(prevX);
                        if (timeSpan.HasValue)
                            time = ((long)timeSpan.Value.TotalMilliseconds).ToString();
                        else
                            time = prevX.ToString();
                    }
                    else
                        time = prevX.ToString();

                    csvw.WriteRecord(time, format);
                }


                if (minX == double.MaxValue)
                    break;

                // Stops when the next time would not move forward, which would otherwise repeat
                // the same row forever; returning still disposes the writer through the using
                // block.
                if (minX <= prevX)
                    return;
                prevX = minX;
            }
        }
    }

    /// <summary>
    /// PointCount is read from series.Length once here, so the export uses the length seen when it
    /// started.
    /// </summary>
    private struct SeriesColumn
    {
        public readonly string Name;
        public readonly ChartSeries Series;
        public readonly int PointCount;

        public SeriesColumn(string name, ChartSeries series)
        {
            Name = name;
            Series = series;
            PointCount = series.Length;
        }
    }
}
