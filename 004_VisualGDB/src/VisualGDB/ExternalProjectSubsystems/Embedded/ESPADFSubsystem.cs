using VisualGDB.NativeCMake;
using VisualGDBExtensibility;
using VisualGDBExtensibility.SettingsBase;
using VisualGDBExtensibility.VSIntegration;

namespace VisualGDB.ExternalProjectSubsystems.Embedded {
}
