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
using VisualGDBExpressions;
using Dravidor.FileIO;
using Dravidor.Windows;
using System.Windows.Threading;
using RemoteExpressionEvaluator.Transport;
using Dravidor.Net;
using VisualGDB.Common_GUI;
using eln_IPFL;
using GuiLabs.Undo;

using Timer = System.Windows.Threading.DispatcherTimer;

using sy = System.Type;
using sd = Dravidor.QuasiIDEBox<BSPEngine.DebugServerInfo>;
using ax = System.Func<System.String>;
using ar = BSPEngine.LoadedBSP.ConfiguredMCU;
using DravidorHypertext;
using System.Web.UI.WebControls;
using VisualGDB;
using VisualGDB.Properties;
using VisualGDBExtensibility.BuildEngine;

using VisualGDB.Common_GUI.WPF.Property_pages.Debug;
using VisualGDBCustomAdaptation;
using VisualGDBCustomAdaptation.Builds;
using VisualGDBExtensibility.Builds;
using VisualGDBExtensibility.Extensions.VisualDebugger.TextExports;

namespace VisualGDB
{
}
