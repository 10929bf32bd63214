/*
 * Signature for an event that carries a calibrated ticks-per-second value.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.GUI
{
    public delegate void TicksCalibratedHandler(object sender, long ticksPerSecond);
}
