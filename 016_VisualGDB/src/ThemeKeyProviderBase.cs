/// <summary>
/// A set of the host IDE's theme resource keys, one public property per key, named like the
/// brush key of the program's controls that it stands for without the trailing "Key".
/// </summary>
public abstract class ThemeKeyProviderBase
{
}
