/// <summary>
/// Three states numbered 0 to 2, so a default instance is Choice0.
/// </summary>
internal enum ItemState
{
  Choice0 = 0,
  Choice1 = 1,
  Choice2 = 2,
}
