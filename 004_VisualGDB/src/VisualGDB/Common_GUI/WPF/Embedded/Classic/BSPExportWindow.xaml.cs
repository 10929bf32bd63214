using System;
using System.IO;
using System.Linq;
using System.Windows;
using BSPEngine;
using Dravidor.GUI.WPF.Controls.Basic;
using MeldeTia.Tools;

namespace VisualGDB.Common_GUI.WPF.Embedded.Classic
{
	/// <summary>
	/// Asks how a stand-alone BSP of an embedded CMake project is exported as a BSP package
	/// (EmbeddedProjectEditor.ExportBspCopy, then BspExporter.ExportBsp): the directory, the
	/// package's ID, version, name and device name, the project's stand-alone frameworks on that
	/// BSP that go into it and the executables on it that become its samples. The previous
	/// export's choices of the editor are proposed again.
	/// </summary>
	internal partial class BSPExportWindow : Window
	{
		public BSPExportWindow(ControllerImpl controller)
		{
			Controller = controller;
			InitializeComponent();
			CommonGUIPreferences.ManageWindowLocation(this, WindowLocationManager.WindowSizeLimits.DefaultSizeLimits, VisualGDB.Common_GUI.Tools.BasicWindowSettings.None);
		}

		public ControllerImpl Controller { get; }

		/// <summary>
		/// The export parameters the user chose; OperationCanceledException unless the user
		/// confirmed.
		/// </summary>
		public static BSPCopyingParameters Run(LoadedBSP.ConfiguredMCU mcu, ProjectModel2.ProjectTarget bspTarget, ProjectModel2.ProjectTarget[] targets, BSPCopyingParameters previous)
		{
			var bsp = mcu?.BSP?.BSP;
			var controller = new ControllerImpl
			{
				TargetDirectory = previous?.TargetDirectory,
				ID = previous?.ID ?? bsp?.PackageID,
				Version = previous?.Version ?? bsp?.PackageVersion,
				Name = previous?.Name ?? bsp?.PackageDescription,
				DeviceName = previous?.DeviceName ?? mcu?.ExpandedMCU?.UserFriendlyName ?? mcu?.ExpandedMCU?.ID,
			};

			var onBsp = targets.EnsureNotNull().Where(t => (t.State as FrameworkKinds.BspFramework)?.BspTarget == bspTarget).ToArray();
			controller.Frameworks = onBsp.Where(t => t.State is FrameworkKinds.PackageData p && p.Directory != null && File.Exists(Path.Combine(p.Directory, "EFP.xml")))
				.Select(t => new Item(t, previous == null || previous.Frameworks.EnsureNotNull().Any(f => f.ShortName == t.RawModel.name))).ToArray();
			controller.Samples = onBsp.Where(t => t.State is FrameworkKinds.CMakeProjectData)
				.Select(t => new Item(t, previous == null || previous.Samples.EnsureNotNull().Any(s => s.ShortName == t.RawModel.name))).ToArray();

			var window = new BSPExportWindow(controller);
			if (!AppHost.ShowDialog(window).GetValueOrDefault())
				throw new OperationCanceledException();

			return new BSPCopyingParameters
			{
				TargetDirectory = controller.TargetDirectory,
				ID = controller.ID,
				Version = controller.Version,
				Name = controller.Name,
				DeviceName = controller.DeviceName,
				Frameworks = controller.Frameworks.Where(i => i.IsSelected).Select(i => MakeCopiedFramework(i.Target)).ToArray(),
				Samples = controller.Samples.Where(i => i.IsSelected).Select(i => MakeCopiedSample(i.Target)).ToArray(),
			};
		}

		/// <summary>
		/// The framework package of a stand-alone framework target, read from its EFP.xml; its
		/// folder in the export is named after the target.
		/// </summary>
		static BSPCopyingParameters.CopiedFramework MakeCopiedFramework(ProjectModel2.ProjectTarget target)
		{
			var data = (FrameworkKinds.PackageData)target.State;
			var package = XmlTools.LoadObject<EmbeddedFrameworkPackage>(Path.Combine(data.Directory, "EFP.xml"));
			var framework = package.Frameworks?.FirstOrDefault(f => f.ID == data.FrameworkKey || f.ClassID == data.FrameworkKey) ?? package.Frameworks?.FirstOrDefault()
				?? throw new Exception(data.Directory + " does not define a framework");
			return new BSPCopyingParameters.CopiedFramework { ShortName = target.RawModel.name, Directory = data.Directory, Framework = framework, Package = package };
		}

		/// <summary>
		/// An executable as a sample: its source files (by their path under the target's source
		/// directory) and the frameworks it references.
		/// </summary>
		static BSPCopyingParameters.CopiedSample MakeCopiedSample(ProjectModel2.ProjectTarget target)
		{
			var files = target.SourceFilePaths.Select(e => e.FullPath).Where(File.Exists).Distinct(StringComparer.InvariantCultureIgnoreCase)
				.Select(f => new BSPCopyingParameters.SampleFile { FullName = f, RelativeName = NativePath.GetRelativePath2(target.SourceDirectory, f, false) })
				.Where(f => !Path.IsPathRooted(f.RelativeName) && !f.RelativeName.StartsWith("..")).ToArray();
			var frameworks = target.Links?.Dependencies.EnsureNotNull().Select(r => r.Target?.State).OfType<FrameworkKinds.FrameworkData>()
				.Where(f => !(f is FrameworkKinds.BspData) && f.FrameworkKey != null).Select(f => f.FrameworkKey).Distinct().ToArray();
			return new BSPCopyingParameters.CopiedSample { ShortName = target.RawModel.name, Frameworks = frameworks, AllFiles = files };
		}

		/// <summary>
		/// A target that can go into the export, chosen by its check box.
		/// </summary>
		public class Item : ObservableBase
		{
			bool _IsSelected;

			public readonly ProjectModel2.ProjectTarget Target;

			public Item(ProjectModel2.ProjectTarget target, bool isSelected)
			{
				Target = target;
				_IsSelected = isSelected;
			}

			public string Title => Target.RawModel.name;

			public bool IsSelected
			{
				get { return _IsSelected; }
				set { _IsSelected = value; OnPropertyChanged(nameof(IsSelected)); }
			}
		}

		public class ControllerImpl : ObservableBase
		{
			public string TargetDirectory { get; set; }
			public string ID { get; set; }
			public string Version { get; set; }
			public string Name { get; set; }
			public string DeviceName { get; set; }
			public Item[] Frameworks { get; set; }
			public Item[] Samples { get; set; }
		}

		private void OKClicked(object sender, OKCancelBar.CancellableEventArgs e)
		{
			if (string.IsNullOrWhiteSpace(Controller.TargetDirectory))
			{
				Dialogs2.ShowError("Please specify the directory to export the BSP to");
				e.Cancel = true;
			}
			else if (string.IsNullOrWhiteSpace(Controller.ID) || string.IsNullOrWhiteSpace(Controller.Version))
			{
				Dialogs2.ShowError("Please specify the ID and the version of the exported BSP");
				e.Cancel = true;
			}
		}
	}
}
