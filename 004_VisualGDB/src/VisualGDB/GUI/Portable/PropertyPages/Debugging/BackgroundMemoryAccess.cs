using System.Windows;
using System.Windows.Controls;
using GardaTec.Abstractions;
using MeldeTia.Settings;

namespace VisualGDB.GUI.Portable.PropertyPages.Debugging
{
}
