/*
 * Checks the CSV export of chart series. A stub series supplies X values and raw samples, and the
 * exporter writes a Time column followed by one column per series, with rows taken from the union
 * of all X values. Each test writes to a temporary file, maps the culture's list separator back to
 * a comma before comparing, and deletes the file afterwards.
 */
using System.IO;
using System.Linq;
using GardaTec.Graphs.Backend;
using VisualGDBExpressions;
using Xunit;

public class CsvSeriesExportTests
{
    /// <summary>
    /// Its Y values come from samples, and GetSourceValueText hands the exporter the sample itself,
    /// so a cell can be written in the sample's own radix.
    /// </summary>
    class SampledSeries : ChartSeries, NamedSeries
    {
        readonly double[] _X;
        readonly ScalarSample[] _Samples;
        public SampledSeries(string name, double[] x, ScalarSample[] samples) { Name = name; _X = x; _Samples = samples; }
        public string Name { get; }
        public int Length => _X.Length;
        public double GetX(int index) => _X[index];
        public double GetY(int index) => _Samples[index].ToDouble();
        public ScalarSample GetSourceValueText(int index) => _Samples[index];
    }

    [Fact]
    public void ColumnsRepeatTheirLastValueUntilTheNextSampleAndKeepTheSampleRadix()
    {
        var plain = new ChartSeries2("a");
        plain.AddPoints(new[] { new DataPoint(0, 1), new DataPoint(2, 3) });
        var sampled = new SampledSeries("b", new[] { 1.0 }, new[] { new ScalarSample(255, 4, false) });
        string path = Path.GetTempFileName();
        try
        {
            // The null entry produces no column. Trace: a has X 0 and 2, b has X 1, giving rows 0,
            // 1 and 2. b has no sample before 1, so its first cell is empty, and a still shows 1
            // at X=1. With radix 16, b's 255 is written as 0xff.
            new CsvSeriesExporter(new ChartSeries[] { plain, null, sampled }, new ValueFormattingOptions(16, false)).ExportCsv(path);
            // Where the decimal separator is a comma, the file uses semicolons between fields, so
            // they are turned back into commas before comparing.
            string separator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == "," ? ";" : ",";
            Assert.Equal(new[] { "Time,a,b", "0,1,", "1,1,0xff", "2,3,0xff" }, File.ReadAllLines(path).Select(l => l.Replace(separator, ",")).ToArray());
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void AnEmptySeriesGivesAnEmptyColumn()
    {
        var plain = new ChartSeries2("a");
        plain.AddPoints(new[] { new DataPoint(0, 1), new DataPoint(2, 3) });
        string path = Path.GetTempFileName();
        try
        {
            // e has no points, so its cell is empty on each row, while the rows still follow a's X
            // values.
            new CsvSeriesExporter(new ChartSeries[] { plain, new ChartSeries2("e") }, new ValueFormattingOptions(10, false)).ExportCsv(path);
            string separator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == "," ? ";" : ",";
            Assert.Equal(new[] { "Time,a,e", "0,1,", "2,3," }, File.ReadAllLines(path).Select(l => l.Replace(separator, ",")).ToArray());
        }
        finally
        {
            File.Delete(path);
        }
    }
}
