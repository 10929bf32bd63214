/// <summary>
/// The node of a component of a make-built ESP-IDF project (the library that the build makes from
/// one component folder) with the component's sources. Deleting it takes the component out of the
/// project's source directories (SRCDIRS), and with its files also deletes its folder; ESP-IDF's
/// own components refuse (EspIdfComponentHandler.RemoveComponent).
/// </summary>
internal class EspIdfMakeComponentNode : SourceItemNode
{
	public EspIdfMakeComponentNode(EspIdfProject project, ComponentTarget target)
		: base(project, target, true, false)
	{
	}

	public override DeleteFlags GetSupportedDeleteFlags()
	{
		return DeleteFlags.RemoveFromProject | DeleteFlags.DeleteFromStorage;
	}

	public override void Delete(bool deleteFromStorage)
	{
		((EspIdfComponentHandler)project.CodeModelEditor).RemoveComponent((ComponentTarget)SourceItem, deleteFromStorage);
	}
}
