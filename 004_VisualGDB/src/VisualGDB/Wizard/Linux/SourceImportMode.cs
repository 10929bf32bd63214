namespace VisualGDB.Wizard.Linux
{
    /// <summary>
    /// ImportWithSubdirs is 0 and therefore the default. Member order sets the values 0 to 2.
    /// </summary>
    public enum SourceImportMode
    {
        [DisplayText("Import files to Solution Explorer preserving directory structure.")]
        ImportWithSubdirs,
        [DisplayText("Import all files to \"Source Files\" in Solution Explorer.")]
        ImportPlain,
        [DisplayText("Do not import files to Solution Explorer.Use \"File->Open\" to access them.")]
        DoNotImport,
    }
}
