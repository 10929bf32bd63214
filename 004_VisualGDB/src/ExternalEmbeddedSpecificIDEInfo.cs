/// <summary>
/// Base of the IDE info of embedded projects whose build is driven by an outside tool; each such
/// project type derives its own fields from it.
/// </summary>
public abstract class ExternalEmbeddedSpecificIDEInfo : SpecificIDEInfoBase
{
}
