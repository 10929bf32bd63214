/// <summary>
/// A set of icons described by a layout tree file, whose image names are looked up in an image
/// directory.
/// </summary>
public class IconSet
{
    public readonly string TreeFile;
    public readonly string ImageDirectory;

    public IconSet(string treeFile, string imageDirectory)
    {
        TreeFile = treeFile;
        ImageDirectory = imageDirectory;
    }
}
