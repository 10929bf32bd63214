/// <summary>
/// One tool that an SDK needs (a vendor tool manager's requirement): which tool it is, the
/// versions that suit it (the preferred one first) and the directory its versions go under.
/// </summary>
public interface BuildToolItem
{
	RepoRef Identity { get; }

	IInstallable[] Installs { get; }

	string ToolRoot { get; }
}
