/// <summary>
/// Session bound to the AIEngine given at construction and exposed through Host.
/// </summary>
internal abstract class SessionBase : ObservableBase
{
	public abstract void OnCancel();

	private readonly AIEngine m_Ownership;
	public AIEngine Host => m_Ownership;
	public SessionBase(AIEngine ownership)
	{
		m_Ownership = ownership;
	}

	internal virtual void Activate()
	{
	}

	public abstract void CloseSession();
}
