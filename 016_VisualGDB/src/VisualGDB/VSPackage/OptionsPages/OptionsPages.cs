/*
 * Options pages under the "VisualGDB" category, each bound by reflection to one public field of
 * VisualGDBSettings and stored through SettingsOptionsPageBase. Most pages reuse PageName as the
 * field name, and the rest pass a literal. Unlike nameof, neither choice is checked at compile
 * time, so a renamed field makes GetField return null. Android, Embedded, Python and General set
 * ReflectSubFields to true.
 */
using Microsoft.VisualStudio.Shell;
using System.Runtime.InteropServices;

namespace VisualGDB.VSPackage.OptionsPages {
	/// <summary>
	/// AutoDual exposes the page's public members to COM through a generated dual interface.
	/// </summary>
	[ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)
    ]
    
	public class AndroidOptionsPage : SettingsOptionsPageBase
	{
		public const string CategoryName = "VisualGDB";
		public const string PageName = "Android";
		protected override bool ReflectSubFields { get { return true; } }
		/// <summary>
		/// PageName "Android" doubles as the field name, so the two must match exactly.
		/// </summary>
		protected override System.Reflection.FieldInfo SettingsField { get { return typeof(VisualGDBSettings).GetField(PageName); } }

	}
	
	[ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)
    ]
    
	public class EmbeddedOptionsPage : SettingsOptionsPageBase
	{
		public const string CategoryName = "VisualGDB";
		public const string PageName = "Embedded";
        /// <summary>
        /// Embedded settings are reflected together with their sub-fields.
        /// </summary>
        protected override bool ReflectSubFields { get { return true; } }
		protected override System.Reflection.FieldInfo SettingsField { get { return typeof(VisualGDBSettings).GetField(PageName); } }

	}
	
	[ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)
    ]
    
	public class PythonOptionsPage : SettingsOptionsPageBase
	{
		public const string CategoryName = "VisualGDB";
		public const string PageName = "Python";
		protected override bool ReflectSubFields { get { return true; } }
		/// <summary>
		/// Looks up the Python field by the page name.
		/// </summary>
		protected override System.Reflection.FieldInfo SettingsField { get { return typeof(VisualGDBSettings).GetField(PageName); } }

	}
	
	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)
	]
	
	public class ArduinoOptionsPage : SettingsOptionsPageBase
	{
		public const string CategoryName = "VisualGDB";
		public const string PageName = "Arduino";
		/// <summary>
		/// Arduino and the pages after it, apart from General, do not reflect sub-fields.
		/// </summary>
		protected override bool ReflectSubFields { get { return false; } }
		protected override System.Reflection.FieldInfo SettingsField { get { return typeof(VisualGDBSettings).GetField(PageName); } }

	}

	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)
	]

	public class XilinxOptionsPage : SettingsOptionsPageBase
	{
		public const string CategoryName = "VisualGDB";
		public const string PageName = "Xilinx";
		protected override bool ReflectSubFields { get { return false; } }
		/// <summary>
		/// Bound to the Xilinx field through PageName.
		/// </summary>
		protected override System.Reflection.FieldInfo SettingsField { get { return typeof(VisualGDBSettings).GetField(PageName); } }
	}

	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)
	]
		
	public class TracingSettingsPage : SettingsOptionsPageBase
	{
		public const string CategoryName = "VisualGDB";
		public const string PageName = "Tracing";
		protected override bool ReflectSubFields { get { return false; } }
		/// <summary>
		/// The Tracing page name is also the field name.
		/// </summary>
		protected override System.Reflection.FieldInfo SettingsField { get { return typeof(VisualGDBSettings).GetField(PageName); } }

	}
	
	[ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)
    ]
    
	public class CMakeOptionsPage : SettingsOptionsPageBase
	{
		public const string CategoryName = "VisualGDB";
		public const string PageName = "CMake";
		protected override bool ReflectSubFields { get { return false; } }
		/// <summary>
		/// CMake settings come from the field of the same name.
		/// </summary>
		protected override System.Reflection.FieldInfo SettingsField { get { return typeof(VisualGDBSettings).GetField(PageName); } }

	}
	
	[ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)
    ]
    
	public class CCacheOptionsPage : SettingsOptionsPageBase
	{
		public const string CategoryName = "VisualGDB";
		public const string PageName = "CCache";
		protected override bool ReflectSubFields { get { return false; } }
		/// <summary>
		/// Field lookup uses PageName "CCache", and the letter case must match.
		/// </summary>
		protected override System.Reflection.FieldInfo SettingsField { get { return typeof(VisualGDBSettings).GetField(PageName); } }

	}

	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]

	public class AdvancedBuildLogOptionsPage : SettingsOptionsPageBase
	{
		public const string CategoryName = "VisualGDB";
		public const string PageName = "Advanced Build";
		protected override bool ReflectSubFields { get { return false; } }
		/// <summary>
		/// The display name "Advanced Build" contains a space, so the field name AdvancedBuild is
		/// given as a literal.
		/// </summary>
		protected override System.Reflection.FieldInfo SettingsField { get { return typeof(VisualGDBSettings).GetField("AdvancedBuild"); } }

	}

	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
	
	public class MainOptionsPage : SettingsOptionsPageBase
	{
		public const string CategoryName = "VisualGDB";
		public const string PageName = "General";
        protected override bool ReflectSubFields { get { return true; } }
		/// <summary>
		/// The "General" page shows the Common field, with sub-fields reflected.
		/// </summary>
		protected override System.Reflection.FieldInfo SettingsField { get { return typeof(VisualGDBSettings).GetField("Common"); } }

	}

	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]

	public class SmartTerminalOptionsPage : SettingsOptionsPageBase
	{
		public const string CategoryName = "VisualGDB";
		public const string PageName = "Smart Terminal";
		protected override bool ReflectSubFields { get { return false; } }
		/// <summary>
		/// Spaced display name, so the field name is written out as SmartTerminal.
		/// </summary>
		protected override System.Reflection.FieldInfo SettingsField { get { return typeof(VisualGDBSettings).GetField("SmartTerminal"); } }

	}

	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]

	public class AIOptionsPage : SettingsOptionsPageBase
	{
		public const string CategoryName = "VisualGDB";
		public const string PageName = "AI";
		protected override bool ReflectSubFields { get { return false; } }
		/// <summary>
		/// Bound to the AI field by PageName.
		/// </summary>
		protected override System.Reflection.FieldInfo SettingsField { get { return typeof(VisualGDBSettings).GetField(PageName); } }
	}
}
