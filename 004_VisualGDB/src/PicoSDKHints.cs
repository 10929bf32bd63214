/*
 * Recognises a pico_generate_pio_header CMake statement and turns it into a generator record. It
 * also builds a BuildRequest that carries the same command name with a header and output argument.
 */
using MeldeTia.Tools;

class PicoSDKDefaults : ProjectModel2.ItemData
{
}

class PioHeaderGenerator : ProjectModel2.ItemData
{
    public const string GenerateHeaderCommand = "pico_generate_pio_header";

    public string Name, OutputDirectory, PioFile;

    public PioHeaderGenerator(string name, string outDir, string pioFile)
    {
        Name = name;
        OutputDirectory = outDir;
        PioFile = pioFile;
    }

    /// <summary>
    /// Returns null when the statement has another name (compared case-insensitively) or fewer than
    /// two arguments.
    /// </summary>
    public static PioHeaderGenerator TryCreate(CMakeStatement entry)
    {
        if (!string.Equals(entry.Name, GenerateHeaderCommand, System.StringComparison.OrdinalIgnoreCase))
            return null;

        var args = entry.Arguments.ArraySelect(x => x.Text);
        if (args.Length < 2)
            return null;

        // The first argument becomes PioFile and the second becomes Name, and OutputDirectory
        // stays null; extra arguments are ignored.
        return new PioHeaderGenerator(args[1], null, args[0]);
    }

    public static BuildRequest CreateGenerateHeaderCommand(string header, string output)
    {
        return new BuildRequest()
        {
            Name = GenerateHeaderCommand,
            Arguments = new[] { header, output }
        };
    }
}
