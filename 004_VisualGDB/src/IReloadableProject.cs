/// <summary>
/// A project that can be loaded again from its files on request: a Vitis workspace project
/// (restarting its XSCT session) or a VC++ project of the IDE (AddIn.EnvProjectWrapper: saved and
/// reloaded by its project system).
/// </summary>
internal interface IReloadableProject
{
	void Reload();
}
