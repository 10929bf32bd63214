/*
 * Maps a mouse event to a long coordinate; the nullable result is null when no coordinate is
 * produced.
 */
using System.Windows.Controls;
using VisualGDB.Backend.AdvancedAnalysis;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Watch
{
    public interface ITimedWatchScalePresenter
    {
        long? GetCoordinateFromMouseEvent(System.Windows.Input.MouseEventArgs e);
    }
}
