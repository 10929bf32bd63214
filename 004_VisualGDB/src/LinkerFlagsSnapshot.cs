/*
 * Copies the library directories, libraries and linker inputs from a ToolFlags object, along with
 * a linker script label.
 */
using BSPEngine;

public struct LinkerFlagsSnapshot
{
    public LinkerFlagsSnapshot(ToolFlags flags, string linkerScript)
    {
        // When flags is null, all three arrays stay null, but the label is still stored.
        LibraryDirectories = flags?.AdditionalLibraryDirectories;
        Libraries = flags?.AdditionalLibraries;
        LinkerInputs = flags?.AdditionalLinkerInputs;
        Label = linkerScript;
    }

    public string[] LibraryDirectories, Libraries, LinkerInputs;
    public string Label;
}
