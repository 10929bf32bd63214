using System;
using System.Management;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Web.UI;
using System.Windows;
using System.Windows.Controls;
using Dravidor;
using VisualGDBExtensibility;
using System.Windows.Threading;
using VisualGDB.Common_GUI;

using Timer = System.Windows.Threading.DispatcherTimer;

using sy = System.Type;
using sd = Dravidor.QuasiIDEBox<BSPEngine.DebugServerInfo>;
using ax = System.Func<System.String>;
using ar = BSPEngine.LoadedBSP.ConfiguredMCU;
using System.Web.UI.WebControls;
using VisualGDB;
using VisualGDB.Properties;


namespace VisualGDB
{
}
