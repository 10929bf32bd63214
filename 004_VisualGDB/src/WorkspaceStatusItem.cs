/// <summary>
/// The root node of a Vitis project's tree while its workspace is not loaded: it says that the
/// workspace is being read, or that reading it failed (the configure log has the details).
/// </summary>
internal class WorkspaceStatusItem : SourceNodeBase<XilinxVitisProject, ExternalProjectImages.ExternalProjectImageIndex, VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.ParsedTarget>
{
	public WorkspaceStatusItem(XilinxVitisProject project)
		: base(project, new ProjectViewFactory(), false)
	{
		ReportState(NodeMode.Loading);
	}

	public void ReportState(NodeMode mode)
	{
		if (mode == NodeMode.Failed)
		{
			ShortName = "Failed to load the Vitis workspace (see the build log)";
			IconIndex = ExternalProjectImages.ExternalProjectImageIndex.Error;
		}
		else
		{
			ShortName = "Loading the Vitis workspace...";
			IconIndex = ExternalProjectImages.ExternalProjectImageIndex.Xilinx;
		}
	}

	/// <summary>
	/// The node shows no item of the workspace, so it takes none.
	/// </summary>
	public override bool UpdateFilter(object value) => false;
}
