/// <summary>
/// The loader named by an enum's IconEnum attribute (CustomLoaderType) for icons that the catalog
/// does not hold: each subclass supplies its own <see cref="IconSet"/> through CreateIconSet.
/// </summary>
public abstract class IconProviderBase
{
}
