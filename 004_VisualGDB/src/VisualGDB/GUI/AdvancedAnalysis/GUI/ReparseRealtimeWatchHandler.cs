/*
 * Signature for the event that asks for failed watches to be reparsed; it carries only the sender.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.GUI
{
    public delegate void ReparseFailedWatchesHandler(object sender);
}
