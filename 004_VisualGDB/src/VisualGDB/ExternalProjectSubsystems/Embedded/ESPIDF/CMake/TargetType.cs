
/*
 * Classifies CMake targets as IDF components, custom components or other targets.
 */
namespace VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF.CMake
{
    enum TargetType
    {
        IDFComponent,
        CustomComponent,
        OtherTarget,
    }
}
