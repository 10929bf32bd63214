/// <summary>
/// Resolves a tv3 from a dv5 source and an array of xy1 items.
/// </summary>
public interface IElementResolver
{
    tv3 Resolve(dv5 source, xy1[] items);
}
