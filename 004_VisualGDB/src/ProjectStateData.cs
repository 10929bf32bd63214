/// <summary>
/// State that a project system saves with the project and hands back when it updates its target
/// model; each project system derives its own.
/// </summary>
public abstract class ProjectStateData
{
}
