/*
 * Converts a loaded toolchain into the definition the project wizard uses. It resolves the tool,
 * make and ninja paths against the toolchain directory and chooses how GDB maps paths between the
 * toolchain and the host. Path values that begin with "$" or are already rooted pass through
 * unchanged.
 */
using System.Collections.Generic;
using System.IO;
using BSPEngine;
using VisualGDB.Wizard.Toolchains;

internal static class ToolchainExtensions
{
    public static ToolchainDefinition CreateToolchainDefinition(this LoadedToolchain t)
    {
        return new ToolchainDefinition(!Platform2.IsPrimaryPlatform)
        {
            Name = t.Toolchain.ToolchainName,
            UniqueID = t.Toolchain.ToolchainID,
            Location = t.Directory,
            GCC = t.MakeToolName("gcc", t.Toolchain.GCCExecutable),
            GXX = t.MakeToolName("g++", t.Toolchain.GXXExecutable),
            GDB = t.MakeToolName("gdb", t.Toolchain.GDBExecutable),
            AR = t.MakeToolName("ar", null),
            OBJCOPY = t.MakeToolName("objcopy", null),
            Make = t.GetMakePath("$(VISUALGDB_DIR)/make.exe"),
            Ninja = t.GetNinjaPath(),
            AdditionalPathDirectories = t.GetAdditionalPath(),
            BSPToolchainObject = t,
            ExtraEnvironment = t.Toolchain.ExtraEnvironment,
            ArgumentEscapingMode = t.Toolchain.ArgumentEscapingMode,
            SourceDirMapping = t.GetSourceDirMapping(),
            RequireCtrlBreak = t.Toolchain.IsCygwinBased,
        };
    }

    /// <summary>
    /// A path that makes IsPathRooted throw, such as one with invalid characters, counts as not
    /// rooted.
    /// </summary>
    private static bool IsFullPath(string value)
    {
        try
        {
            return Path.IsPathRooted(value);
        }
        catch
        {
            return false;
        }
    }
    public static string GetNinjaPath(this LoadedToolchain t)
    {
        if (t.Toolchain.Ninja == null)
            return null;
        if (t.Toolchain.Ninja.StartsWith("$") || IsFullPath(t.Toolchain.Ninja))
            return t.Toolchain.Ninja;
        // Ninja is resolved relative to the toolchain root, so "tools\ninja.exe" becomes
        // "<directory reference>\tools\ninja.exe". Make, by contrast, is resolved relative to the
        // binary directory.
        return $@"{t.DirectoryReferenceForCommandTemplates}\{t.Toolchain.Ninja}";
    }
    public static string GetMakePath(this LoadedToolchain t, string aDefault)
    {
        if (t.Toolchain.Make == null)
            return aDefault ?? $@"{t.DirectoryReferenceForCommandTemplates}\{t.Toolchain.BinaryDirectory}\make.exe";

        if (t.Toolchain.Make.StartsWith("$") || IsFullPath(t.Toolchain.Make))
            return t.Toolchain.Make;
        else
            return $@"{t.DirectoryReferenceForCommandTemplates}\{t.Toolchain.BinaryDirectory}\{t.Toolchain.Make}";
    }

    /// <summary>
    /// An explicit Cygwin or MinGW path style picks the matching GDB style. Automatic sets a style
    /// only for one specific toolchain ID; otherwise the default below depends on whether the
    /// toolchain is Cygwin-based.
    /// </summary>
    public static VisualGDBProjectHelpers.SourceDirMapping GetSourceDirMapping(this LoadedToolchain t)
    {
        VisualGDBProjectHelpers.GDBPathStyle? style = null;
        switch (t.Toolchain.PathStyle)
        {
            case EmbeddedToolchainPathStyle.Cygwin:
                style = VisualGDBProjectHelpers.GDBPathStyle.CygwinCygdrive;
                break;
            case EmbeddedToolchainPathStyle.MinGW:
                style = VisualGDBProjectHelpers.GDBPathStyle.MinGWSingleLetterFolder;
                break;
            case EmbeddedToolchainPathStyle.Automatic:
                if (t?.Toolchain?.ToolchainID == "com.visualgdb.xtensa-esp32-elf")
                    style = VisualGDBProjectHelpers.GDBPathStyle.CygwinCygdrive;
                break;
        }
        if (t.Toolchain.IsCygwinBased)
        {
            return new VisualGDBProjectHelpers.SourceDirMapping
            {
                Directories = new List<VisualGDBProjectHelpers.SourceDirMappingEntry>
                {
                    new VisualGDBProjectHelpers.SourceDirMappingEntry
                    {
                        // The Cygwin root, which is the toolchain directory plus
                        // RelativeCygwinRoot, is mapped to "/" and given exactly one trailing
                        // backslash.
                        LocalDir = CombineWithOptional(t.Directory, t.Toolchain.RelativeCygwinRoot).TrimEnd('\\', '/') + "\\",
                        RemoteDir = "/",
                        Source = VisualGDBProjectHelpers.SourceDirMappingEntry.MappingSource.Toolchain,
                    }
                },
                PathStyle = style ?? VisualGDBProjectHelpers.GDBPathStyle.CygwinUnixSlash,
            };
        }
        else
            return new VisualGDBProjectHelpers.SourceDirMapping
            {
                PathStyle = style ?? VisualGDBProjectHelpers.GDBPathStyle.MinGWUnixSlash,
                LocalDirForAbsolutePaths = Platform2.IsPrimaryPlatform ? "$(ToolchainDir)" : null,
            };
    }

    /// <summary>
    /// A null or empty second part returns path1 unchanged, so ("C:\gcc", "") gives "C:\gcc".
    /// </summary>
    private static string CombineWithOptional(string path1, string path2)
    {
        if(string.IsNullOrEmpty(path2))
            return path1;
        return Path.Combine(path1, path2);
    }
}
