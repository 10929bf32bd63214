/*
 * Supplies the WPF highlight colors used for coverage, tracepoint and selection marking. The
 * colors built from settings read their opacity from the current application settings on every
 * access, so a changed setting takes effect on the next read.
 */
using System.Windows.Media;

public static class ColorPalette
{
    static VisualGDB.VisualGDBSettings.CommonSettings.ProfilingSettings Profiling => AppHost.ActionRunner.Settings.Common.Profiling;
    static VisualGDB.VisualGDBSettings.TracingSettings Tracing => AppHost.ActionRunner.Settings.Tracing;

    /// <summary>
    /// The int is cast to byte unchecked, so only 0 to 255 keep their value; for example, 300
    /// becomes 44.
    /// </summary>
    public static Color GreenWithAlpha(int alpha)
    { return Color.FromArgb((byte)alpha, 0, 255, 0); }

    public static Color RedWithAlpha(int alpha)
    { return Color.FromArgb((byte)alpha, 255, 0, 0); }

    public static Color CodeCoverageRed => RedWithAlpha(Profiling.CodeCoverageHighlightOpacity);
    public static Color CodeCoverageGreen => GreenWithAlpha(Profiling.CodeCoverageHighlightOpacity);
    public static Color CodeCoverageYellow => Color.FromArgb((byte)Profiling.CodeCoverageHighlightOpacity, 255, 255, 0);
    public static Color TracepointViewedYellow => Color.FromArgb((byte)Tracing.ViewedTracepointHighlightOpacity, 255, 255, 0);
    /// <summary>
    /// Fixed alpha of 100 out of 255, not tied to any setting.
    /// </summary>
    public static Color BlueHighlight => Color.FromArgb(100, 94, 174, 255);
    public static Color DarkBlueHighlight => Color.FromArgb(100, 51, 153, 255);

    public static Color YellowWithAlpha(int alpha)
    { return Color.FromArgb((byte)alpha, 255, 255, 0); }

    public static Color GreenWithOpacity(int alpha)
    { return Color.FromArgb((byte)alpha, 0, 255, 0); }
}
