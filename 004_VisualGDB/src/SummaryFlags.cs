/// <summary>
/// Which scopes of a workspace a request summary leaves as they are (Workspace2.ApplyRequestSummary
/// rebuilds the others from the summary): the primary scope, the secondary (auxiliary) scopes.
/// </summary>
[System.Flags]
public enum SummaryFlags
{
	None = 0,
	PrimaryScope = 1,
	SecondaryScopes = 2,
}
