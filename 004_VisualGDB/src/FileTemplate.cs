/// <summary>
/// A file that a new item or target is made with (the Tag of an Add New Item entry, a file that
/// CMakeEditManager.LinkTargetReference creates for a new target): its name (with $$TARGETNAME$$
/// for the target's name) and its contents.
/// </summary>
public class FileTemplate
{
    public string FileName;
    public string Contents;
}
