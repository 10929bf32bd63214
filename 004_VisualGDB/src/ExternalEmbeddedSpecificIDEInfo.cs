/// <summary>
/// Base of the IDE info of embedded projects whose build is driven by an outside tool; each such
/// project type derives its own fields from it. All of them tell the debugger where the compilers
/// of the build are (the directory and the prefix of the GNU tools, e.g. "arm-none-eabi-") and how
/// much FLASH and RAM the device has (0: unknown).
/// </summary>
public abstract class ExternalEmbeddedSpecificIDEInfo : SpecificIDEInfoBase
{
	public string ToolchainBinaryDir;
	public string ToolchainPrefix;
	public int FLASHSize;
	public int RAMSize;
}
