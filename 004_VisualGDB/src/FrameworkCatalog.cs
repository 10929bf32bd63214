/// <summary>
/// What the program knows of the frameworks and toolchains installed on this machine.
/// </summary>
public class FrameworkCatalog
{
	public readonly ToolchainResolver ToolchainResolver = new ToolchainResolver();
}
