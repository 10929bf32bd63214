/*
 * Turns an MCU description into a dictionary of build settings whose keys start with "_core_" or
 * "_keil_", each mapped to a string array. BuildCoreSettings reads the MCU's sources, flags and
 * memory layout. It delegates flag splitting to ImportRawCMakeValue, ParseFlagList and
 * WrapAsArray. ParseDefinition and StripDefinePrefix handle name/value definitions separately.
 * BspRulesProvider keeps the translator rules and chunk factory and builds the Renesas provider
 * from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using BSPEngine;
using MeldeTia.Tools;

public struct NamedOptionSet
{
    public readonly string Label;
    public readonly string Location;
    public string Detail;
    public Dictionary<string, string> Properties;
    public NamedOptionSet(string label, string location, string detail = null, Dictionary<string, string> properties = null)
    {
        this.Label = label;
        this.Location = location;
        this.Detail = detail;
        this.Properties = properties;
    }
}

public static class BspFlagsBuilder
{
    /// <summary>
    /// Splits on single spaces and drops the empty pieces left by repeated spaces. Each remaining
    /// flag is wrapped in a COMPILE_LANGUAGE generator expression so it reaches only that language,
    /// e.g. "-O2  -g" with "C" adds "$&lt;$&lt;COMPILE_LANGUAGE:C&gt;:-O2&gt;" and
    /// "$&lt;$&lt;COMPILE_LANGUAGE:C&gt;:-g&gt;".
    /// </summary>
    private static void ImportRawCMakeValue(List<string> output, string buildType, string rawValue)
    {
        if (string.IsNullOrEmpty(rawValue))
            return;
        foreach (var value in rawValue.Split(' '))
        {
            if (!string.IsNullOrEmpty(value))
                output.Add($"$<$<COMPILE_LANGUAGE:{buildType}>:{value}>");
        }
    }

    /// <summary>
    /// Returns null, not an empty array, for null or empty input. Otherwise the string is split by
    /// argument rules and each piece is unescaped, so quoted arguments holding spaces stay whole.
    /// </summary>
    public static string[] ParseFlagList(string rawValue)
    {
        if (string.IsNullOrEmpty(rawValue))
            return null;
        return DataExtensions.ArraySelect<string, string>(KeyValueSplitter.SplitArguments(rawValue), KeyValueSplitter.UnescapeArgument);
    }

    /// <summary>
    /// Unlike ParseFlagList, yields an empty array rather than null for a missing value.
    /// </summary>
    public static string[] WrapAsArray(string rawValue)
    {
        if (!string.IsNullOrEmpty(rawValue))
            return new[] { rawValue };
        return new string[0];
    }

    /// <summary>
    /// Several entries may hold null: the linker script when none is set, LD flags when they are
    /// empty, and internal vars when AdditionalSystemVars is null. Includes, defines and link
    /// directories are the MCU's own arrays, stored as they are.
    /// </summary>
    public static Dictionary<string, string[]> BuildCoreSettings(MCU mcu, KeilCPUType armType = null)
    {
        var rs = new Dictionary<string, string[]>();

        rs[ConfigKeys.CoreSources] = mcu.AdditionalSourceFiles.EnsureNotNull().Concat(mcu.AdditionalHeaderFiles.EnsureNotNull()).ToArray();
        rs[ConfigKeys.CoreLinkerScript] = string.IsNullOrEmpty(mcu.CompilationFlags.LinkerScript) ? null : new[] { mcu.CompilationFlags.LinkerScript };
        rs[ConfigKeys.CoreIncludes] = mcu.CompilationFlags.IncludeDirectories;
        rs[ConfigKeys.CoreDefines] = mcu.CompilationFlags.PreprocessorMacros;
        rs[ConfigKeys.CoreLinkDirectories] = mcu.CompilationFlags.AdditionalLibraryDirectories;
        var cflags = new List<string>();
        // C, C++ and assembler flags share one list, told apart only by their language wrappers.
        ImportRawCMakeValue(cflags, "C", mcu.CompilationFlags.CFLAGS);
        ImportRawCMakeValue(cflags, "CXX", mcu.CompilationFlags.CXXFLAGS);
        ImportRawCMakeValue(cflags, "ASM", mcu.CompilationFlags.ASFLAGS);
        rs[ConfigKeys.CoreCflags] = cflags.Where(f => f != "").ToArray();
        rs[ConfigKeys.CoreCommonFlags] = (mcu.CompilationFlags.COMMONFLAGS?.Split(' ').Where(f => f != "")).EnsureNotNull().ToArray();

        // Takes every LD flag component except the device-specific settings.
        var ld_flags = mcu.CompilationFlags.GetEffectiveLDFLAGS(ToolFlags.LDFlagComponent.All & ~ToolFlags.LDFlagComponent.DeviceSpecificSettings);
        rs[ConfigKeys.CoreLdFlags] = ParseFlagList(ld_flags);
        rs["_core_ID"] = new string[] { mcu.ID };
        rs[ConfigKeys.CoreInternalVars] = mcu.AdditionalSystemVars?.Select(v => v.ToString())?.ToArray();

        rs["_core_hwregister_list_file"] = WrapAsArray(mcu.MCUDefinitionFile);

        // Keil keys are added only when the MCU has a Keil extension. The compiler flag and memory
        // layout keys also need armType.
        var keil = mcu.KeilExtension;
        if (keil != null)
        {
            rs["_keil_cputype"] = WrapAsArray(keil.CPUType);
            rs["_keil_entry_point"] = WrapAsArray(keil.EntryPoint);
            rs["_keil_first_symbol"] = WrapAsArray(keil.FirstSymbol);
            if (armType != null)
            {
                rs["_keil_armcc_flags"] = ParseFlagList(armType.ClassicFlags);
                rs["_keil_armclang_flags"] = ParseFlagList(armType.ClangFlags);
                // Formats as "0x" plus eight lowercase hex digits, zero-padded, e.g. a base of
                // 4096 becomes "0x00001000".
                rs["_keil_flash_base"] = new string[] { $"0x{mcu.FLASHBase:x8}" };
                rs["_keil_flash_size"] = new string[] { $"0x{mcu.FLASHSize:x8}" };
                rs["_keil_ram_base"] = new string[] { $"0x{mcu.RAMBase:x8}" };
                rs["_keil_ram_size"] = new string[] { $"0x{mcu.RAMSize:x8}" };
            }
        }

        return rs;
    }

    /// <summary>
    /// The first non-value entry becomes the name. Every other entry, including a value that comes
    /// first or a later non-value entry, is split on ';' into values. For entries [name "FOO",
    /// value "a;b"] this gives FOO with values a and b. With no non-value entry, Name stays null
    /// and IsValid is false.
    /// </summary>
    public static NameValues ParseDefinition(DefinitionSource source)
    {
        string name = null;
        List<string> values = new List<string>();
        foreach (DefinitionSource.DefinitionEntry entry in source.Entries)
        {
            if (name == null && !entry.IsValue)
                name = entry.Text;
            else
                values.AddRange(entry.Text.Split(';'));
        }
        return new NameValues(name, values.ToArray());
    }

    /// <summary>
    /// Removes a leading "-D", so "-DFOO=1" becomes "FOO=1". Null and other strings come back
    /// unchanged.
    /// </summary>
    internal static string StripDefinePrefix(string v)
    {
        if (v?.StartsWith("-D") == true)
            return v.Substring(2);
        return v;
    }

    public struct NameValues
    {
        public string Name;
        public string[] Values;
        public NameValues(string name, string[] values)
        {
            Name = name;
            Values = values;
        }
        public bool IsValid => Name != null && Values != null;

        public override string ToString()
        {
            return Name + "=" + string.Join(" ", Values);
        }
    }

    /// <summary>
    /// Key names for the settings dictionary; BuildCoreSettings writes some of them as string
    /// literals with the same text.
    /// </summary>
    public static class ConfigKeys
    {
        public const string CoreSources = "_core_sources";
        public const string CoreLinkerScript = "_core_linker_script";
        public const string CoreIncludes = "_core_includes";
        public const string CoreDefines = "_core_defines";
        public const string CoreCflags = "_core_cflags";
        public const string CoreCommonFlags = "_core_commonflags";
        public const string CoreLdFlags = "_core_ldflags";
        public const string CoreInternalVars = "_core_internal_vars";
        public const string CoreHwRegisterListFile = "_core_hwregister_list_file";
        public const string CoreLinkDirectories = "_core_link_directories";
        public const string CoreId = "_core_ID";

        public static class KeilConfigKeys
        {
            public const string KeilCpuType = "_keil_cputype";
            public const string KeilEntryPoint = "_keil_entry_point";
            public const string KeilFirstSymbol = "_keil_first_symbol";
            public const string KeilArmccFlags = "_keil_armcc_flags";
            public const string KeilArmclangFlags = "_keil_armclang_flags";
            public const string KeilFlashBase = "_keil_flash_base";
            public const string KeilFlashSize = "_keil_flash_size";
            public const string KeilRamBase = "_keil_ram_base";
            public const string KeilRamSize = "_keil_ram_size";
        }
    }
}

public class BspRulesProvider
{
    private readonly IValueHolder<VendorSDKManager.BSPBased.ExternalBSPTranslatorRules> _Rules;
    private readonly IChunkFactory _ChunkFactory;
    /// <summary>
    /// Filled once in the constructor with a single Renesas provider.
    /// </summary>
    private readonly BspEngine[] _Providers;

    public const string ProjectFileName = "BSP.cmake";

    public BspEngine[] Providers => _Providers;

    public BspRulesProvider(IValueHolder<VendorSDKManager.BSPBased.ExternalBSPTranslatorRules> rules, IChunkFactory chunkFactory)
    {
        _Rules = rules;
        _ChunkFactory = chunkFactory;
        _Providers = new BspEngine[] { new RenesasBspProvider(_Rules, chunkFactory) };
    }

    /// <summary>
    /// Recognises only the Renesas id and returns null for any other. Each match creates a fresh
    /// provider, separate from the instance held in Providers.
    /// </summary>
    public BspEngine FindProvider(string id)
    {
        if (id == "com.dravidor.vendorbsp.renesas")
            return new RenesasBspProvider(_Rules, _ChunkFactory);
        return null;
    }
}
