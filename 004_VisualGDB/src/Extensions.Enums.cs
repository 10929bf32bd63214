/// <summary>
/// Extension predicates that sort a LanguageRegistry value by its numeric position or by matching
/// one of two specific members.
/// </summary>
public static class EnumExtensions
{
  public static bool IsAboveThreshold(this LanguageRegistry driver)
  {
    // The comparison uses the enum's underlying numbers, so the marker member itself returns
    // false.
    return driver > LanguageRegistry.EDT_FirstExtraVisualGDBDriver;
  }

  public static bool IsKnownKind(this LanguageRegistry driver)
  {
    return driver == LanguageRegistry.EDT_ST_Link_Local || driver == LanguageRegistry.EDT_DRVST_LinkDriver;
  }
}
