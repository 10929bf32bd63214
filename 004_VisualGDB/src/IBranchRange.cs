/// <summary>
/// A branch whose short form reaches only a limited distance.
/// </summary>
public interface IBranchRange
{
	bool CanEncode(BranchTarget target);
}
