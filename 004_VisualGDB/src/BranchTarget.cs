/// <summary>
/// The address a branch is placed at and the address it jumps to.
/// </summary>
public struct BranchTarget
{
	public ulong From;
	public ulong To;

	public BranchTarget(ulong from, ulong to)
	{
		From = from;
		To = to;
	}
}
