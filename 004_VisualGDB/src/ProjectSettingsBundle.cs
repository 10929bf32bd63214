/*
 * Gathers a project's compiler, linker, debugger and archiver names with its sources, includes and
 * defines, and reports whether all of them are unset.
 */
using MeldeTia.Tools;

internal struct ProjectSettingsBundle
{
    public bool IsEmpty
    {
        get
        {
            // A string counts as unset when it is null or empty, and an array when the
            // IsNullOrEmpty extension says so.
            return string.IsNullOrEmpty(Compiler) && string.IsNullOrEmpty(Linker) && string.IsNullOrEmpty(Debugger) && string.IsNullOrEmpty(Archiver) &&
                    Sources.IsNullOrEmpty() && Includes.IsNullOrEmpty() && Defines.IsNullOrEmpty();
        }
    }

    public string Linker;
    public string Debugger;
    public string[] Sources;
    public string[] Includes;
    public string Archiver;
    public string Compiler;
    public string[] Defines;
}
