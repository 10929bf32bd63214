/*
 * Per-project code sense settings: an enable state, C and C++ flags, an external source file list,
 * and extra and analyzer settings.
 */
using System.Windows.Forms;
using System.Xml.Serialization;
using CppEngine;
using CppProjectEngine.Interfaces;
using MeldeTia;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Common_GUI;
using VisualGDBExtensibility;
using GalleRio.CppEngine;

namespace VisualGDB
{
	public struct CodeSenseSettings
	{
		/// <summary>
		/// TriState, so the default Unknown stays distinct from an explicit False.
		/// </summary>
		public TriState Enabled;
		public string CFLAGS;
		public string CXXFLAGS;
		public string ExternalSourceFileList;
		public PerProjectCodeSenseSettings ExtraSettings;
		public CodeAnalyzerSettings CodeAnalyzerSettings;
	}
}
