using System.IO;
using System.Windows.Media;

/// <summary>
/// Raw writes for the real-time watch report file (RealTimeWatchReport).
/// </summary>
static class BinaryHelpers
{
    public static void Write(Stream stream, byte[] data)
    {
        stream.Write(data, 0, data.Length);
    }

    /// <summary>
    /// A brush is stored as the 4 bytes A, R, G, B of its color. Only solid brushes have one
    /// color; any other brush (or none) is stored as transparent black.
    /// </summary>
    public static byte[] WriteBrush(Brush brush)
    {
        Color color = (brush as SolidColorBrush)?.Color ?? default(Color);
        return new byte[] { color.A, color.R, color.G, color.B };
    }
}
