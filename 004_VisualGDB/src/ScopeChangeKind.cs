/// <summary>
/// How an auxiliary scope of an AI session's workspace changed, as the workspace tells the
/// watchers of the file it is in (Workspace2.NotifyScopeChanged).
/// </summary>
public enum ScopeChangeKind
{
	Added,
	Removed,
	/// <summary>
	/// Its quoting mode or parameters changed.
	/// </summary>
	Modified,
	/// <summary>
	/// Its node no longer resolves in the outline, so the scope falls back (AuxiliaryScopeItem.SetRootNode).
	/// </summary>
	FallbackSelected,
	/// <summary>
	/// Its node resolves again, so the fallback is left.
	/// </summary>
	FallbackDeclined,
}
