using BSPEngine;
using System.Web.UI;
using Dravidor;
using System.Threading;
using System.Runtime.Serialization.Formatters.Binary;
using VisualGDBExtensibility;
using System.Web.UI.WebControls;
using System.Windows;
using System.Windows.Controls;
using Dravidor.Windows;
using VisualGDBExtensibility.CommonVSInterfaces;
using Microsoft.VisualStudio.VCProject;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Threading;
using VisualGDB.CustomMarkers;
using Microsoft.VisualStudio.Shell.Interop;
using VisualGDB;
using System.Runtime.Remoting.Contexts;
using System.Web;
using System.Windows.Forms;
using VisualGDBExtensibility.BuildEngine;
using VisualGDB.Common_GUI;
using VisualGDB.Adaptation.ToolchainImport;
using VisualGDB.Diagnostics;
using System.Xml.Serialization;
using Dravidor.FileIO;
using IMU.ParameterControl;
using BSPEngine.FieldConstraints;
using GuiLabs.Undo;
using OutputFormatter = VisualGDB.Diagnostics.OutputFormatter;
using Timer = System.Windows.Threading.DispatcherTimer;
using VisualGDB.Backend.Services;
using PSS;
using VisualGDB.Backend.Subsystems.Debugging;

namespace VisualGDB
{
}
