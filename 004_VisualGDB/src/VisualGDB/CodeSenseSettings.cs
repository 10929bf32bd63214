using System.Windows.Forms;
using System.Xml.Serialization;
using CppEngine;
using CppProjectEngine.DB;
using CppProjectEngine.Interfaces;
using EmbeddedEngine.Interfaces.ExtensibilityHooks;
using EmbeddedEngine.Interfaces.ExtensibilityHooks.LaunchSteps;
using MeldeTia;
using UsbDriverTool.Backend;
using VisualGDB.Backend.Auxiliary;
using VisualGDB.Backend.Linux;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Build.CMake.Preset;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Emulator;
using VisualGDB.Backend.Subsystems.Environment;
using VisualGDB.Backend.Subsystems.Machine;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Backend.Subsystems.Remote;
using VisualGDB.Backend.Subsystems.Toolchains;
using VisualGDB.Backend.USBTMC;
using VisualGDB.Build;
using VisualGDB.Common_GUI;
using VisualGDBExpressions.HLDP.Backend;
using VisualGDBExtensibility;
using VisualGDBExtensibility.Interfaces;

namespace VisualGDB
{
	/// <summary>
	/// Enabled is a TriState whose default is Unknown rather than False, so an unset setting can be
	/// told apart from an explicit off.
	/// </summary>
	public struct CodeSenseSettings
	{
		public TriState Enabled;
		public string CFLAGS;
		public string CXXFLAGS;
		public string ExternalSourceFileList;
		public PerProjectCodeSenseSettings ExtraSettings;
		public CodeAnalyzerSettings CodeAnalyzerSettings;
	}
}
