/*
 * Declares the VisualGDB option pages as COM-visible subclasses of SettingsPageBase, which reads
 * the package's reflectable settings. Each page chooses its section of those settings by naming a
 * public field of VisualGDBSettings through reflection. It also states whether nested settings are
 * flattened. Every page shares the category name "VisualGDB" and differs only by its page name.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.ComponentModel.Design;
using System.Windows;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Flavor;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.Win32;
using VSLangProj;
using Microsoft.Build.Evaluation;
using Task = System.Threading.Tasks.Task;
using GardaTec;
using System.Xml.Serialization;
using DravidorDevCommands;
using Dravidor.GUI.Interfaces;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.Windows.WPF;
using VisualGDB.Wizard;
using VisualStudioHookLib;
using VisualGDB.Add_In;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using VisualGDB.GUI.Portable.ToolWindows;
using GardaTec.Terminal;
using ObroVex.GUI.ToolWindows;
using Microsoft.VisualStudio.Threading;
using ObroVex;
using VisualGDB.Integration.RaspberryPi.GUI.RaspberryPi.PIO;
using VisualGDB.Add_In.Tool_Windows.WPF;

namespace VisualGDB.VSPackage.OptionsPages
{
	/// <summary>
	/// AutoDual makes .NET generate a dual class interface, which exposes the page's members to COM
	/// clients.
	/// </summary>
	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
	public class TracingSettingsPage : SettingsPageBase
	{
		public const string CategoryName = "VisualGDB";
		public const string PageName = "Tracing";

		/// <summary>
		/// Tracing keeps nested settings unflattened, while the Android, Embedded, Python and
		/// General pages pass true here.
		/// </summary>
		protected override bool FlattenNestedSettings => false;

		/// <summary>
		/// Type.GetField returns null when no public field has this name, so PageName must stay in
		/// step with the field name in VisualGDBSettings.
		/// </summary>
		protected override FieldInfo SettingsField => typeof(VisualGDBSettings).GetField(PageName);
	}
	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
	public class AndroidOptionsPage : SettingsPageBase
	{
		public const string CategoryName = "VisualGDB";
		public const string PageName = "Android";

		protected override bool FlattenNestedSettings => true;

		protected override FieldInfo SettingsField => typeof(VisualGDBSettings).GetField(PageName);
	}
	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
	public class EmbeddedOptionsPage : SettingsPageBase
	{
		public const string CategoryName = "VisualGDB";
		public const string PageName = "Embedded";

		protected override bool FlattenNestedSettings => true;

		protected override FieldInfo SettingsField => typeof(VisualGDBSettings).GetField(PageName);
	}
	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
	public class CMakeOptionsPage : SettingsPageBase
	{
		public const string CategoryName = "VisualGDB";
		public const string PageName = "CMake";

		protected override bool FlattenNestedSettings => false;

		/// <summary>
		/// CMake, CCache, Arduino and Xilinx follow the same pattern as Tracing: the field name
		/// equals PageName and nested settings are kept.
		/// </summary>
		protected override FieldInfo SettingsField => typeof(VisualGDBSettings).GetField(PageName);
	}
	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
	public class CCacheOptionsPage : SettingsPageBase
	{
		public const string CategoryName = "VisualGDB";
		public const string PageName = "CCache";

		protected override bool FlattenNestedSettings => false;

		protected override FieldInfo SettingsField => typeof(VisualGDBSettings).GetField(PageName);
	}
	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
	public class PythonOptionsPage : SettingsPageBase
	{
		public const string CategoryName = "VisualGDB";
		public const string PageName = "Python";

		protected override bool FlattenNestedSettings => true;

		protected override FieldInfo SettingsField => typeof(VisualGDBSettings).GetField(PageName);
	}
	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
	public class ArduinoOptionsPage : SettingsPageBase
	{
		public const string CategoryName = "VisualGDB";
		public const string PageName = "Arduino";

		protected override bool FlattenNestedSettings => false;

		protected override FieldInfo SettingsField => typeof(VisualGDBSettings).GetField(PageName);
	}
	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
	public class XilinxOptionsPage : SettingsPageBase
	{
		public const string CategoryName = "VisualGDB";
		public const string PageName = "Xilinx";

		protected override bool FlattenNestedSettings => false;

		protected override FieldInfo SettingsField => typeof(VisualGDBSettings).GetField(PageName);
	}

	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
	public class AdvancedBuildLogOptionsPage : SettingsPageBase
	{
		public const string CategoryName = "VisualGDB";
		public const string PageName = "Advanced Build";

		protected override bool FlattenNestedSettings => false;

		/// <summary>
		/// The page name contains a space, so the field name is spelled out separately here instead
		/// of reusing PageName.
		/// </summary>
		protected override FieldInfo SettingsField => typeof(VisualGDBSettings).GetField("AdvancedBuild");
	}

	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
	public class MainOptionsPage : SettingsPageBase
	{
		public const string CategoryName = "VisualGDB";
		public const string PageName = "General";

		protected override bool FlattenNestedSettings => true;
		/// <summary>
		/// The "General" page maps onto the field named Common.
		/// </summary>
		protected override FieldInfo SettingsField => typeof(VisualGDBSettings).GetField("Common");
	}

	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
	public class SmartTerminalOptionsPage : SettingsPageBase
	{
		public const string CategoryName = "VisualGDB";
		public const string PageName = "Smart Terminal";

		protected override bool FlattenNestedSettings => false;
		/// <summary>
		/// As on the advanced build page, the displayed name "Smart Terminal" differs from the
		/// field name.
		/// </summary>
		protected override FieldInfo SettingsField => typeof(VisualGDBSettings).GetField("SmartTerminal");
	}
}
