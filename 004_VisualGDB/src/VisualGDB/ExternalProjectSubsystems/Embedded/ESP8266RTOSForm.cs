
namespace VisualGDB.ExternalProjectSubsystems.Embedded
{
}
