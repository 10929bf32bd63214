namespace Dravidor.ProjectSystems.BaseTypes
{
	/// <summary>
	/// What a project model is about to do with some of its files; source control is asked first.
	/// </summary>
	public enum FileOperationKind
	{
		Add,
		Rename,
		Remove,
	}
}
