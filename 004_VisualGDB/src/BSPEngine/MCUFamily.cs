namespace BSPEngine
{
	/// <summary>
	/// A family of devices of a BSP: what its devices share (flags, headers, system variables).
	/// </summary>
	public class MCUFamily
	{
		public string ID;
		public string UserFriendlyName;
		public ToolFlags CompilationFlags;
		public SysVarEntry[] AdditionalSystemVars;
		public string[] AdditionalHeaderFiles;

		public override string ToString() => UserFriendlyName ?? ID;
	}
}
