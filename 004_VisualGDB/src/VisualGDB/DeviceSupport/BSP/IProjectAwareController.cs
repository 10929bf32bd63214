using VisualGDBExtensibility.SettingsBase;
using VisualGDBExtensibility;
using VisualGDBExtensibility.VSIntegration;
using System.IO.Ports;
using System.Web;
using VisualGDBExpressions;

namespace VisualGDB.DeviceSupport.BSP
{
}
