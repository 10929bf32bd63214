/*
 * Tree node for one CMake target of the app. It serves directly as the app library node and as the
 * base of the root node. Static libraries get a package icon, and renaming and deleting are
 * refused. Source-list children are hidden, and the short name comes from the module name that
 * target collection stores in the target's state.
 */
using MeldeTia.Tools;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.CMakeClient;

class AppComponentTarget : CMakeTargetItem
{
	public AppComponentTarget(NRFConnectCMakeProject settings, ProjectModel2.ProjectTarget target, bool isIndirect = false) : base(settings, target, isIndirect)
	{
		if (target.RawModel.type == "STATIC_LIBRARY")
			IconIndex = CMakeImageIndex.Package;
	}

	protected override void PrependExtraNodes(ref IEnumerable<IIdentifiable> models)
	{
		base.PrependExtraNodes(ref models);
		// Source-list entries are removed, the value from createLibraryOutputModel is put in
		// front, and null entries are dropped from the result.
		models = models.Where(m => !(m is ProjectModel2.CMakeSource)).PrependSlow(createLibraryOutputModel()).WhereNotNull();
	}

	public override bool CanRename() => false;

	public override DeleteFlags GetSupportedDeleteFlags() => DeleteFlags.None;

	IIdentifiable createLibraryOutputModel()
	{
		return null;
	}

	public override bool UpdateFilter(object node)
	{
		if (!base.UpdateFilter(node))
			return false;
		// State holds a TargetData only after collectFileInfo has visited the target; without one,
		// or without a module, ShortName keeps its base value.
		var info = (node as ProjectModel2.ProjectTarget)?.State as TargetData;
		if (info != null && info.Module != null)
			ShortName = info.Module;
		return true;
	}

	protected class ProjectContext : CMakeTargetItem.TargetItemNode
	{
		readonly AppComponentTarget TargetItem;
		NRFConnectCMakeProject owner => (NRFConnectCMakeProject)TargetItem.project;

		public ProjectContext(AppComponentTarget model) : base(model)
		{
			TargetItem = model;
		}
	}
}
