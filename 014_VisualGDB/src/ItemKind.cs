/// <summary>
/// Six kinds numbered 0 to 5, so a default instance is Kind0.
/// </summary>
public enum ItemKind
{
  Kind0 = 0,
  Kind1 = 1,
  Kind2 = 2,
  Kind3 = 3,
  Kind4 = 4,
  Kind5 = 5,
}
