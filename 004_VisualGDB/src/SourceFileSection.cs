/// <summary>
/// The sections that one file (the program or a shared library) has loaded, as "info sections"
/// lists them.
/// </summary>
public class SourceFileSection
{
    public string File;
    public ElfSection[] Sections;
}
