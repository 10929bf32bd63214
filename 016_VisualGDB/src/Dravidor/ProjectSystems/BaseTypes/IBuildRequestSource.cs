namespace Dravidor.ProjectSystems.BaseTypes
{
	/// <summary>
	/// An IDE project that keeps the build request its model asked for until the IDE's build of
	/// the project takes it (ProjectNode; its configurations read it directly).
	/// </summary>
	public interface IBuildRequestSource
	{
	}
}
