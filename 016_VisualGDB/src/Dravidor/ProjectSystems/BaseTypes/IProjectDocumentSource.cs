namespace Dravidor.ProjectSystems.BaseTypes
{
	/// <summary>
	/// An IDE project that opens and reads the documents of its model (ProjectNode).
	/// </summary>
	public interface IProjectDocumentSource
	{
	}
}
