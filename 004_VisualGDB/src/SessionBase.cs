/// <summary>
/// Session bound to the DebugHost given at construction and exposed through Context.
/// </summary>
internal abstract class SessionBase : ObservableBase
{
	public abstract void ProcessPending();

	private readonly DebugHost m_Ownership;
	public DebugHost Context => m_Ownership;
	public SessionBase(DebugHost ownership)
	{
		m_Ownership = ownership;
	}

	internal virtual void OnInitialized()
	{
	}

	public abstract void FinishProcessing();
}
