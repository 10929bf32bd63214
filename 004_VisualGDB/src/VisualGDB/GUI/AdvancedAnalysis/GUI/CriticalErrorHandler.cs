/*
 * Event signature for reporting a critical error as a text message.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.GUI
{
    public delegate void CriticalErrorHandler(object sender, string error);
}
