/*
 * Chooses what happens when something is already running: ask, relaunch or attach.
 */
namespace VisualGDBProjectHelpers
{
    public enum AlreadyRunningDecision
    {
        Ask,
        Relaunch,
        Attach
    }
}
