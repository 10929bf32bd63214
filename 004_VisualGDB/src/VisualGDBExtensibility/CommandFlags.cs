namespace VisualGDBExtensibility
{
	/// <summary>
	/// How a command is started. The values are single bits; several names stand for the same bit:
	/// 1 asks for a terminal, 2 switches echo off (only together with a terminal), 4 runs the command
	/// through sudo.
	/// </summary>
	[System.Flags]
	public enum CommandFlags
	{
		None = 0,
		RunInTerminal = 1,
		UsePTY = 1,
		RunPty = 1,
		DisableEcho = 2,
		RunAsRoot = 4,
		RequiresSudo = 4,
		RequireRootPrivileges = 4,
		SuperUser = 4,
		AsRoot = 4,
		AsSuperuser = 4,
		IgnoreStdErr = 8,
		ElevateOnlyIfNeeded = 16,
		Asynchronous = 32,
		TrapCtrlC = 64,
		Shell = 128,
		RedirectOutput = 256,
		ProvideStdIn = 512,
		Interactive = 512,
		LXSSPath = 1024,
		ForceMonoPromptForScript = 2048,
		ForceConnectionSharing = 4096,
		DoNotUseCmdExe = 8192,
	}
}
