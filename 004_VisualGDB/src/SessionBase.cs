/// <summary>
/// Session bound to the AIEngine given at construction and exposed through Context.
/// </summary>
internal abstract class SessionBase : ObservableBase
{
	public abstract void ProcessPending();

	private readonly AIEngine m_Ownership;
	public AIEngine Context => m_Ownership;
	public SessionBase(AIEngine ownership)
	{
		m_Ownership = ownership;
	}

	internal virtual void OnInitialized()
	{
	}

	public abstract void FinishProcessing();
}
