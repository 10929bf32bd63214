/// <summary>
/// Titled target that applies a string of data to a shell channel.
/// </summary>
public interface IRecordSink
{
	string Title { get; }
	void Apply(ShellChannel channel, string data);
}
