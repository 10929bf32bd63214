/*
 * Keeps sample points that are sorted by X and cleared of duplicate X values only when they are
 * next read after a change. Adding or removing points sets the flag, and the Samples getter sorts,
 * removes duplicates and clears it; GetSample reads that getter before indexing. Tabulate builds a
 * series by evaluating a function at evenly spaced X values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;

using System.Xml.Serialization;

public class Series
{
    List<SamplePoint> points = new List<SamplePoint>();
    /// <summary>
    /// True means the list has changed since it was last sorted, so the next read of Samples must
    /// sort it again.
    /// </summary>
    bool sorted = true;

    /// <summary>
    /// 点群の要素を追加
    /// </summary>
    /// <param name="x">X</param>
    /// <param name="y">Y</param>
    /// <param name="type">タイプ</param>
    public void AddSample(double x, double y, int type)
    {
        points.Add(new SamplePoint(x, y, type));
        sorted = true;
    }

    /// <summary>
    /// 点群の要素を追加（タイプ無し）
    /// </summary>
    public void AddSimple(double x, double y)
    {
        // A type of -1 marks a point added without a type.
        AddSample(x, y, -1);
    }

    /// <summary>
    /// X順に整列した点群を返す
    /// </summary>
    public IList<SamplePoint> Samples
    {
        get
        {
            if (sorted)
            {
                points.Sort((a, b) => a.X.CompareTo(b.X));
                //ほとんど処理が重くなることはないはずだが、同じX座標の値が2つ以上あったら、それを消す
                for (int i = 1; i < points.Count; i++)
                {
                    if (points[i].X == points[i - 1].X)
                    {
                        // The list is rebuilt only when some adjacent pair shares an X; List.Sort
                        // is unstable, so which duplicate survives does not follow insertion
                        // order.
                        points = UniqueX(points);
                        break;
                    }
                }
                sorted = false;
            }
            return points;
        }
    }

    private static List<SamplePoint> UniqueX(List<SamplePoint> points)
    {
        var newpoints = new List<SamplePoint>(points.Count);
        // A null x never equals a double, so the first point is always kept; later points are kept
        // only when their X differs from the last kept X.
        double? x = null;
        for (int i = 0; i < points.Count; i++)
        {
            var s = points[i].X;
            if (s != x)
            {
                newpoints.Add(points[i]);
                x = points[i].X;
            }
        }
        return newpoints;
    }

    public SamplePoint GetSample(int n)
    {
        if (Samples == null)
        {
            throw new InvalidOperationException();
        }
        // Reading Samples first means n indexes the sorted order with duplicates removed.
        return this.points[n];
    }

    public int Count
    {
        // Counts the stored list as it stands, so duplicates are included until Samples has been
        // read.
        get { return points.Count; }
    }

    /// <summary>
    /// 関数を指定した範囲で標本化した点群を取得
    /// </summary>
    /// <param name="function">関数</param>
    /// <param name="min">下限値</param>
    /// <param name="max">上限値</param>
    /// <param name="interval">間隔</param>
    /// <returns></returns>
    public static Series Tabulate(ValueFunction function, double min, double max, double interval)
    {
        Series spline = new Series();
        // Max is excluded: min 0, max 1 and interval 0.25 give X = 0, 0.25, 0.5 and 0.75.
        for (double inp = min; inp < max; inp += interval)
        {
            spline.AddSimple(inp, function(inp));
        }
        return spline;
    }


    /// <summary>
    /// 指定したX軸未満の値を消す
    /// </summary>
    /// <param name="userange">指定 X軸</param>
    public void RemoveBelow(double userange)
    {
        points.RemoveAll(p => p.X < userange);
        sorted = true;
    }

    public delegate double ValueFunction(double x);
}
