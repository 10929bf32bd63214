/// <summary>
/// What an nRF Connect project keeps on each target of its model (ProjectTarget.CustomCache): the
/// module a Zephyr library is built for, shown as the library's name.
/// </summary>
internal class TargetData
{
	public string Module;
}
