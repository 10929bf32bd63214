using VisualGDB.NativeCMake;
using VisualGDBExtensibility;
using VisualGDBExtensibility.VSIntegration;

namespace VisualGDB.ExternalProjectSubsystems.Embedded
{
}
