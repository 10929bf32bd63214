/*
 * Reads and writes a toolchain's ID and version under a per-name subkey of Toolchains in the
 * registry.
 */
using BSPEngine;

public class ToolchainRegistry : ToolchainStoreBase
{
    public ToolchainKey ReadToolchainKey(string name)
    {
        using (var key = new RegistryKey2("Toolchains\\" + name))
        {
            ToolchainKey result = default(ToolchainKey);
            result.ID = key.b("ID") as string;
            result.Version = ToolchainVersion.TryParse(key.b("Version") as string);
            return result;
        }
    }

    public void WriteToolchainKey(string name, ToolchainKey toolchain)
    {
        // A key with no ID is not written, leaving any earlier stored values in place.
        if (toolchain.ID == null)
            return;

        using (var key = new RegistryKey2("Toolchains\\" + name))
        {
            key.a("ID", toolchain.ID);
            key.a("Version", toolchain.Version.ToString());
        }
    }
}
