namespace VisualGDB.Integration.RaspberryPi.Tools
{
    /// <summary>
    /// Names the Pico SDK that a project uses: where it comes from and its version. A value type,
    /// so two references are equal when all their fields are; SubdirectoryHint tells apart bundled
    /// copies that share a version.
    /// </summary>
    public struct PicoSDKReference
    {
        public PicoSDKSource Source;
        public string Version;
        public string SubdirectoryHint;

        /// <summary>
        /// The folder, under the SDK base directory, that a checkout or package of this reference
        /// goes to when no other location is recorded: one folder per source and version.
        /// </summary>
        public string DirectoryName => Source.ToString().ToLowerInvariant() + "-" + Version;

        public override string ToString() => Version + " (" + Source + ")";
    }
}
