/*
 * Contract with one handler, which receives popup-closed notifications while breakpoints are
 * edited.
 */
using System;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI
{
    public interface ILiveWatchBreakpointEditingContext
    {
        void OnPopupClosed(object sender, EventArgs e);
    }
}
