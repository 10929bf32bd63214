/// <summary>
/// A visibility flag with integer width and height. The default value is hidden and zero-sized.
/// </summary>
public struct LayoutInfo
{
  public bool IsVisible;
  public int Width;
  public int Height;
}
