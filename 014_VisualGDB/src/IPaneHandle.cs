/// <summary>
/// Exposes one untyped value through a method, which callers must cast.
/// </summary>
public interface IPaneHandle
{
  object Value();
}
