/// <summary>
/// Exposes a settable UseLiveEngine switch and a jump to a 64-bit address.
/// </summary>
public interface IAddressNavigator
{
	bool UseLiveEngine { get; set; }
	void GoToAddress(ulong address);
}
