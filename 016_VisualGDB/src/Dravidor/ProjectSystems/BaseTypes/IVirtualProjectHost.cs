namespace Dravidor.ProjectSystems.BaseTypes
{
	/// <summary>
	/// The IDE node that hosts a project model the package loads itself (ProjectNode): the model's
	/// side of the IDE project. Nothing outside the node calls it through this interface.
	/// </summary>
	public interface IVirtualProjectHost
	{
	}
}
