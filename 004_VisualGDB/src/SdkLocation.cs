/// <summary>
/// Where one NRFConnect SDK version lives: its west workspace folder (the checkout root holds one
/// per version), the virtual Python environment made for it and the requirement files that the
/// environment is set up from. The default value stands for no SDK.
/// </summary>
public struct SdkLocation
{
    /// <summary>
    /// The requirement files of a west checkout, relative to its workspace folder.
    /// </summary>
    static readonly string[] RequirementFiles =
    {
        @"zephyr\scripts\requirements.txt",
        @"nrf\scripts\requirements.txt",
        @"bootloader\mcuboot\scripts\requirements.txt",
    };

    public readonly string Path;

    public SdkLocation(string path)
    {
        Path = path;
    }

    public bool IsValid => Path != null;

    public string PythonEnvironmentDirectory => System.IO.Path.Combine(Path, "python_env");

    /// <summary>
    /// The environment before the checkout exists: no requirement files yet.
    /// </summary>
    public DependencyManifest InitialManifest => new DependencyManifest();

    public DependencyManifest RequirementsManifest
    {
        get
        {
            var root = Path;
            return DependencyManifest.CreateFromFiles(System.Array.ConvertAll(RequirementFiles, f => System.IO.Path.Combine(root, f)));
        }
    }

    public override string ToString() => Path;
}
