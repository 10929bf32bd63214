/// <summary>
/// Exposes two read-only members: a Primary ISourceDocument and a Secondary DocumentSnapshot.
/// </summary>
public interface IEndpointPair
{
	ISourceDocument Primary { get; }
	DocumentSnapshot Secondary { get; }
}
