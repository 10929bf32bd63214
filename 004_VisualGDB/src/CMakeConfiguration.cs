using System.Collections.Generic;
using System.Linq;

/// <summary>
/// What one CMake configure run of a project is made of (CMakeConfigurationBuilder assembles it
/// from the project's settings): the source and build directories, the cache variables passed as
/// -D definitions, the environment that CMake and the build run with, the generator and the
/// generated toolchain file.
/// </summary>
class CMakeConfiguration
{
    /// <summary>
    /// The directory that holds the project's generated files on this computer.
    /// </summary>
    public string LocalSourcesDirectory;

    /// <summary>
    /// The directory of the top-level CMakeLists.txt, as the build host sees it.
    /// </summary>
    public string SourceDirectory;

    /// <summary>
    /// The directory that CMake configures and builds in.
    /// </summary>
    public string BuildDirectory;

    /// <summary>
    /// The source directory as given to CMake from the build directory ("..": the parent of the
    /// build directory).
    /// </summary>
    public string BinaryPath;

    public List<CMakeVariable> Variables = new List<CMakeVariable>();

    public List<CMakeVariable> EnvironmentVariables = new List<CMakeVariable>();

    public string GeneratorType;

    /// <summary>
    /// The toolchain file generated for the project (null when CMake is given a file from
    /// elsewhere, or none).
    /// </summary>
    public string ToolchainFile;

    public PythonEnvironment SetupEnvironment;

    public bool WriteRuntimeEnvironment;

    /// <summary>
    /// Removes TOOLCHAIN_ROOT from the environment that CMake runs with.
    /// </summary>
    public bool OmitToolchainRoot;

    /// <summary>
    /// The arguments of the cmake command: the source directory, the generator and the cache
    /// variables. Example: BinaryPath "..", generator "Ninja" and CMAKE_BUILD_TYPE=Debug give
    /// <c>.. -G "Ninja" -DCMAKE_BUILD_TYPE=Debug</c>.
    /// </summary>
    public string ConfigureArguments
    {
        get
        {
            var args = new List<string> { Quote(BinaryPath ?? "..") };
            if (!string.IsNullOrEmpty(GeneratorType))
                args.Add("-G \"" + GeneratorType + "\"");
            args.AddRange(Variables.Select(v => v.ToDefinition(true)));
            return string.Join(" ", args);
        }
    }

    static string Quote(string value) => value.IndexOfAny(new[] { ' ', '\t', ';' }) == -1 ? value : "\"" + value + "\"";

    /// <summary>
    /// One CMake variable (NAME, or NAME:TYPE in a cache definition) with its value.
    /// </summary>
    public class CMakeVariable
    {
        public readonly string VariableName;
        public readonly string Value;
        public readonly string Type;

        public CMakeVariable(string name, string value, string type = null)
        {
            VariableName = name;
            Value = value;
            Type = type;
        }

        /// <summary>
        /// Parses "NAME=VALUE", "NAME:TYPE=VALUE" or the same after "-D" (as a CMake command line
        /// gives them); a definition without '=' has an empty value.
        /// </summary>
        public static CMakeVariable FromSingleString(string definition)
        {
            if (definition.StartsWith("-D"))
                definition = definition.Substring(2);
            int eq = definition.IndexOf('=');
            string name = eq == -1 ? definition : definition.Substring(0, eq);
            string value = eq == -1 ? "" : definition.Substring(eq + 1);
            string type = null;
            int colon = name.IndexOf(':');
            if (colon != -1)
            {
                type = name.Substring(colon + 1);
                name = name.Substring(0, colon);
            }
            return new CMakeVariable(name.Trim(), value, type);
        }

        /// <summary>
        /// The -D definition of the variable; quoted for a command line, or as is for CMake's own
        /// cache arguments.
        /// </summary>
        public string ToDefinition(bool quoted)
        {
            string name = Type == null ? VariableName : VariableName + ":" + Type;
            string value = quoted ? Quote(Value ?? "") : Value;
            return "-D" + name + "=" + value;
        }

        public override string ToString() => VariableName + "=" + Value;
    }
}
