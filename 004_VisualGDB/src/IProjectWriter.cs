using VisualGDB.Backend.AdvancedProjectHelpers;

internal interface IProjectWriter<TargetType>
{
	void AddSource(TargetType target, SourceChangeKind source);
	/// <summary>
	/// Options default to SourceAdditionOptions.Default when omitted.
	/// </summary>
	void AddSourceFolders(TargetType target, ComponentEntry[] entries, ChangeBatch layout, VirtualSourceFolder folder, SourceAdditionOptions options = SourceAdditionOptions.Default);
}
