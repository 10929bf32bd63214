using ZalmeZa.Commands;

/// <summary>
/// How an IUserInterfaceHost runs one command beyond its defaults: the environment it gets and how
/// long it may take (in milliseconds, -1: no limit).
/// </summary>
internal class DialogOptions
{
	public ModifiedEnvirionment Environment;
	public int Timeout = -1;
}
