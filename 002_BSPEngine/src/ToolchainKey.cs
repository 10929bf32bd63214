namespace BSPEngine
{
	/// <summary>
	/// Names one toolchain by its package ID and version, as project files store it.
	/// </summary>
	public struct ToolchainKey
	{
		public string ID;
		public string Version;

		public ToolchainKey(string id, string version)
		{
			ID = id;
			Version = version;
		}
	}
}
