using VisualGDBExtensibility;

namespace VisualGDB.ExternalProjectSubsystems.Embedded {
}
