
/*
 * Classifies targets as Zephyr libraries, app libraries or auxiliary targets.
 */
namespace VisualGDB.ExternalProjectSubsystems.Embedded.NRFConnect
{
    enum TargetType
    {
        ZephyrLibrary,
        AppLibrary,
        AuxiliaryTarget,
    }
}
