using talnenex.Utilities;
using VisualGDB.Utils;

namespace VisualGDB.ExternalProjectSubsystems.Embedded
{
}
