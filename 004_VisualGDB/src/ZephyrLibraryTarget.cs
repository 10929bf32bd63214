/*
 * Library target manager for the NRF Connect subsystem that adds Zephyr static libraries and
 * remembers their names until the state is reset. AddLibraryItem asks for a library name and a
 * location under the main source directory and records the chosen name in m_LateCreatedTargets. It
 * then creates a project with a Zephyr CMake template and one stub .cpp file. While that set is
 * non-empty, HasChanges reports true. GetProjectInfo returns the names as a LateTargetList, and
 * ResetState clears them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB.Common_GUI.WPF;

internal class ZephyrLibraryTarget : LibraryTargetManager
{
	private readonly HashSet<string> m_LateCreatedTargets;
	private readonly NRFConnectSubsystem _Subsystem;

	public ZephyrLibraryTarget(NRFConnectSubsystem subsystem) : base(subsystem)
	{
		m_LateCreatedTargets = new HashSet<string>();
		_Subsystem = subsystem;
	}

	protected override IntermediatePathSet GetIntermediatePath()
	{
		return new IntermediatePathSet(Path.Combine(_Subsystem.Toolchain.Directories.CacheDirectory, "nrfconnect"), base.GetIntermediatePath());
	}

	public override void ResolveComponent(ref ExtendedCodeModel.BspTarget component, LibraryTargetManager.ResolveContext context)
	{
		// The placeholder component is replaced by the model's main component, and the call throws
		// if there is none. A null component with no active model also matches here and reaches
		// the throw.
		if (ReferenceEquals(component, _Subsystem.ActiveModel?.PlaceholderComponent))
		{
			var mainComponent = _Subsystem.ActiveModel?.MainComponent;
			if (mainComponent == null)
				throw new Exception("Failed to locate main ESP-IDF component");

			component = mainComponent;
		}
	}

	public void AddLibraryItem()
	{
		string std = _Subsystem.CachedInfo?.SourceDirectory;
		if (std == null)
			throw new Exception("Unknown main source directory");

		var options = new PathResolver(std, PathMode.SourceRelative);
		var item = AddNewProjectItemWindow.Run(new AddNewProjectItemWindow.Item[]
		{
			new AddNewProjectItemWindow.Item
			{
				Name = "Zephyr Library",
				Type = AddNewProjectItemWindow.ItemType.StaticLibrary,
				FileNameBase = "Library"
			}
		}, options.DefaultProjectParentLocation, new ProjectEditor<NRFConnectSubsystem>(_Subsystem));
		// When no item was chosen, nothing is recorded or created.
		if (item.Item == null)
			return;

		m_LateCreatedTargets.Add(item.FinalName);

		AddLibrary(_Subsystem.AddNewProject(Path.Combine(item.Location, item.FinalName)), item.FinalName,
			"zephyr_library($$TARGETNAME$$)\r\nzephyr_library_sources($$TARGETNAME$$ $$TARGETSOURCES$$)\r\nzephyr_link_libraries(${ZEPHYR_CURRENT_LIBRARY})",
			new[]
			{
				new TemplateFile{RelativeName = "$$TARGETNAME$$.cpp", Contents = "//TODO: add your library code here"},
			}
		, null, LibraryFlags.RequiresPublicIncludePath | LibraryFlags.GeneratedTarget);
	}

	protected override bool HasChanges => base.HasChanges || m_LateCreatedTargets.Count > 0;

	protected override void ResetState()
	{
		base.ResetState();
		m_LateCreatedTargets.Clear();
	}

	public override ProjectLoadResult GetProjectInfo(ExtendedCodeModel model, out ProjectExtraInfo extraInfo)
	{
		var result = base.GetProjectInfo(model, out extraInfo);
		extraInfo = new LateTargetList { Targets = m_LateCreatedTargets.ToArray() };
		return result;
	}

	protected override HashSet<string> GetDefines(ExtendedCodeModel.BspTarget target)
	{
		var result = base.GetDefines(target);
		// Targets built from the "app" template get EXECUTABLE in place of STATIC_LIBRARY. A null
		// target or template skips this step and keeps the base defines.
		if (target?.Template?.name == "app")
		{
			result.Add("EXECUTABLE");
			result.Remove("STATIC_LIBRARY");
		}
		return result;
	}
}
