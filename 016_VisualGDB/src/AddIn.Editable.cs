using System;
using VisualGDB.Interfaces.Plugins;

internal partial class AddIn
{
	/// <summary>
	/// The project as the configuration commands edit it (part 014: WrapProject): a wrapper of the
	/// IDE's project; for an Advanced CMake project (its model is a CMakeProject) one that says so
	/// (ICMakeProject). A null project gives null only when throwIfNull is false.
	/// </summary>
	internal EnvProjectWrapper GetEditableLoadedProject(EnvDTE.Project project, bool throwIfNull = true)
	{
		if (project == null)
		{
			if (!throwIfNull)
				return null;
			throw new ArgumentNullException("Cannot wrap null project");
		}

		var wrapper = new EnvProjectWrapper(this, project);
		if (wrapper.GetProjectExtension() is CMakeProject)
			return new LoadedCMakeProjectWrapper(this, project);
		return wrapper;
	}

	public partial class EnvProjectWrapper
	{
		/// <summary>
		/// The project as the IDE's project API edits it.
		/// </summary>
		public IVCProject GetEditableProject() => VcProject;
	}

	/// <summary>
	/// The wrapper of a project that an Advanced CMake project model loads: its configurations
	/// come from CMake.
	/// </summary>
	class LoadedCMakeProjectWrapper : EnvProjectWrapper, ICMakeProject
	{
		public LoadedCMakeProjectWrapper(AddIn addIn, EnvDTE.Project project)
			: base(addIn, project)
		{
		}
	}
}
