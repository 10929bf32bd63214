using VisualGDB.GUI.Portable;

namespace VisualGDB.GUI.Portable.Embedded
{
}
