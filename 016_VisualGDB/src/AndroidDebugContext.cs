/// <summary>
/// The context of a program that GDB debugs on an Android device: the device and the process, so
/// the LogCat window can follow the session (GdbCompletionHost.GetCommandContext makes it for an
/// AndroidTarget).
/// </summary>
internal class AndroidDebugContext : GdbProgramContext
{
	readonly AndroidTarget _Target;

	public AndroidDebugContext(AndroidTarget target)
		: base(target)
	{
		_Target = target;
	}

	public AdbClient.Device GetDevice() => _Target.x;

	public int GetProcessId() => _Target.ProcessId;
}
