/// <summary>
/// A memory accessor that knows the target's addresses: MaxRetries is the size of an address in
/// bytes, which the memory views use for the width of their address labels and the end of the
/// address space.
/// </summary>
public interface IPageLoader
{
	int MaxRetries { get; }
}
