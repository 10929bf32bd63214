/*
 * Direction of conversion: absolute to relative, or relative to absolute.
 */
namespace Dravidor.GUI.WPF.FilesAndLists
{
    public enum RelativePathTransformDirection
    {
        AbsoluteToRelative,
        RelativeToAbsolute,
    }
}
