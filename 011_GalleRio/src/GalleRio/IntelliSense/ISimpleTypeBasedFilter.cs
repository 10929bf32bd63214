/*
 * Declares a filter toggle with a read-only visibility flag and a writable enabled flag.
 */
namespace GalleRio.IntelliSense
{
    [System.Reflection.Obfuscation(Exclude = true)]
    public interface ISimpleTypeBasedFilter
    {
        bool IsVisible { get; }
        bool IsEnabled { get; set; }
    }
}
