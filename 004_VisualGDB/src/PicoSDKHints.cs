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
    /// Recognises the header-generation call. The first argument is the target name (mapped to
    /// PioFile) and the second the .pio file (mapped to Name); fewer than two arguments yield null.
    /// </summary>
    public static PioHeaderGenerator TryCreate(CMakeStatement entry)
    {
        if (!entry.CheckPrefix(GenerateHeaderCommand))
            return null;

        var args = entry.Values.ArraySelect(x => x.OriginalSpelling);
        if (args.Length < 2)
            return null;

        return new PioHeaderGenerator(args[1], null, args[0]);
    }

    /// <summary>
    /// Builds a request that runs the SDK command itself, with the header and output as its two
    /// arguments.
    /// </summary>
    public static BuildRequest CreateGenerateHeaderCommand(string header, string output)
    {
        return new BuildRequest()
        {
            Executable = GenerateHeaderCommand,
            Arguments = new[] { header, output }
        };
    }
}
