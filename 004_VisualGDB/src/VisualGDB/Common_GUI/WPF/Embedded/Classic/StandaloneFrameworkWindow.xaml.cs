using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using BSPEngine;
using Dravidor.GUI.WPF.Controls.Basic;
using MeldeTia.Tools;

namespace VisualGDB.Common_GUI.WPF.Embedded.Classic
{
	/// <summary>
	/// Makes a framework of a project's BSP stand-alone so that it can be edited
	/// (EmbeddedProjectEditor.EditStandaloneFramework, which imports it with import_framework): asks
	/// for the target name and the directory, then copies the framework's files there from the BSP
	/// and writes its EFP.xml with the paths under FRAMEWORK_ROOT.
	/// </summary>
	internal partial class StandaloneFrameworkWindow : Window
	{
		const string BspRoot = "$$SYS:BSP_ROOT$$/";
		const string FrameworkRoot = "$$SYS:FRAMEWORK_ROOT$$/";

		public StandaloneFrameworkWindow(EmbeddedFramework framework, string baseDirectory)
		{
			string name = NativePath.SanitizeName(framework.UserFriendlyName ?? framework.ID, NativePath.SanitizeOptions.Identifier);
			Controller = new ControllerImpl { FrameworkName = framework.ToString(), TargetName = name, Directory = Path.Combine(baseDirectory, name), ReferenceFromStartupTarget = true };
			InitializeComponent();
			CommonGUIPreferences.ManageWindowLocation(this, WindowLocationManager.WindowSizeLimits.DefaultSizeLimits, VisualGDB.Common_GUI.Tools.BasicWindowSettings.None);
		}

		public ControllerImpl Controller { get; }

		public struct Result
		{
			/// <summary>
			/// The framework as the BSP defines it (its ID and class ID leave the BSP's list).
			/// </summary>
			public EmbeddedFramework Framework;
			public string TargetName;
			/// <summary>
			/// The values of the framework's configurable properties that the import sets.
			/// </summary>
			public Dictionary<string, string> Configuration;
			/// <summary>
			/// Where the stand-alone copy was made; null when the user cancelled.
			/// </summary>
			public string Directory;
			public bool ReferenceFromStartupTarget;
		}

		/// <summary>
		/// The framework of the device's BSP whose ID or class ID is frameworkKey, made stand-alone
		/// under the directory the user chose (proposed under baseDirectory); a result without a
		/// directory when the user cancelled.
		/// </summary>
		public static Result Run(LoadedBSP.ConfiguredMCU mcu, string frameworkKey, string baseDirectory)
		{
			var bsp = mcu?.BSP ?? throw new Exception("The BSP of the project could not be loaded");
			var framework = bsp.BSP?.Frameworks?.FirstOrDefault(f => f.ID == frameworkKey || f.ClassID == frameworkKey) ?? throw new Exception($"The BSP does not contain the '{frameworkKey}' framework");

			var window = new StandaloneFrameworkWindow(framework, baseDirectory);
			if (!AppHost.ShowDialog(window).GetValueOrDefault())
				return default(Result);

			string dir = window.Controller.Directory;
			MakeStandaloneCopy(bsp, framework, dir);
			return new Result
			{
				Framework = framework,
				TargetName = window.Controller.TargetName,
				Configuration = framework.ConfigurableProperties?.GetDefaultPropertyValues(),
				Directory = dir,
				ReferenceFromStartupTarget = window.Controller.ReferenceFromStartupTarget,
			};
		}

		/// <summary>
		/// Copies the framework's files under the BSP root to the same relative paths under dir and
		/// writes EFP.xml with the framework (and the BSP's conditions on its files) pointing at them;
		/// paths outside the BSP stay as they are.
		/// </summary>
		static void MakeStandaloneCopy(LoadedBSP bsp, EmbeddedFramework framework, string dir)
		{
			var copy = XmlTools.LoadObjectFromString<EmbeddedFramework>(XmlTools.SaveObjectToString(framework));
			Directory.CreateDirectory(dir);

			Func<string, bool, string> map = (path, copyFile) =>
			{
				if (path == null || !path.StartsWith(BspRoot))
					return path;
				string rel = path.Substring(BspRoot.Length);
				if (copyFile)
				{
					string src = Path.Combine(bsp.Directory, rel), dst = Path.Combine(dir, rel);
					if (File.Exists(src))
					{
						Directory.CreateDirectory(Path.GetDirectoryName(dst));
						File.Copy(src, dst, true);
					}
				}
				return FrameworkRoot + rel;
			};

			copy.AdditionalSourceFiles = copy.AdditionalSourceFiles?.Select(p => map(p, true)).ToArray();
			copy.AdditionalHeaderFiles = copy.AdditionalHeaderFiles?.Select(p => map(p, true)).ToArray();
			copy.AdditionalForcedIncludes = copy.AdditionalForcedIncludes?.Select(p => map(p, true)).ToArray();
			copy.AdditionalIncludeDirs = copy.AdditionalIncludeDirs?.Select(p => map(p, false)).ToArray();

			var conditions = new List<FileCondition>();
			foreach (var fc in bsp.BSP.FileConditions.EnsureNotNull())
			{
				string path = map(fc.FilePath, false);
				if (path != fc.FilePath && (copy.AdditionalSourceFiles.EnsureNotNull().Contains(path) || copy.AdditionalHeaderFiles.EnsureNotNull().Contains(path)))
					conditions.Add(new FileCondition { FilePath = path, ConditionToInclude = fc.ConditionToInclude });
			}

			var package = new EmbeddedFrameworkPackage
			{
				PackageID = copy.ID,
				PackageVersion = bsp.BSP.PackageVersion,
				PackageDescription = copy.UserFriendlyName,
				Frameworks = new[] { copy },
				FileConditions = conditions.ToArray(),
			};
			XmlTools.SaveObject(package, Path.Combine(dir, "EFP.xml"));
			FrameworkFileChecks.WriteRules(package, dir, true);
		}

		public class ControllerImpl : ObservableBase
		{
			string _TargetName, _Directory;
			bool _ReferenceFromStartupTarget;

			public string FrameworkName { get; set; }

			public string TargetName
			{
				get { return _TargetName; }
				set { _TargetName = value; OnPropertyChanged(nameof(TargetName)); }
			}

			public string Directory
			{
				get { return _Directory; }
				set { _Directory = value; OnPropertyChanged(nameof(Directory)); }
			}

			public bool ReferenceFromStartupTarget
			{
				get { return _ReferenceFromStartupTarget; }
				set { _ReferenceFromStartupTarget = value; OnPropertyChanged(nameof(ReferenceFromStartupTarget)); }
			}
		}

		private void OKClicked(object sender, OKCancelBar.CancellableEventArgs e)
		{
			if (string.IsNullOrWhiteSpace(Controller.TargetName))
			{
				Dialogs2.ShowError("Please specify the name of the framework target");
				e.Cancel = true;
			}
			else if (string.IsNullOrWhiteSpace(Controller.Directory))
			{
				Dialogs2.ShowError("Please specify the directory of the stand-alone framework");
				e.Cancel = true;
			}
			else if (File.Exists(Path.Combine(Controller.Directory, "EFP.xml")))
			{
				Dialogs2.ShowError("The directory already contains a framework");
				e.Cancel = true;
			}
		}
	}
}
