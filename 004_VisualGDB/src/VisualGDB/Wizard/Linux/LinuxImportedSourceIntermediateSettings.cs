namespace VisualGDB.Wizard.Linux
{
    /// <summary>
    /// Where the Linux import wizard found the sources of the imported project: a directory on
    /// this computer or, with MainSourceDirectoryIsRemote, one on the Linux machine.
    /// </summary>
    public class LinuxImportedSourceIntermediateSettings
    {
        public string MainSourceDirectory;
        public bool MainSourceDirectoryIsRemote;
    }
}
