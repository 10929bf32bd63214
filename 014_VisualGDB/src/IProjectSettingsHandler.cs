/// <summary>
/// Applies a VisualGDBProjectSettings2 object through a single method.
/// </summary>
public interface IProjectSettingsHandler
{
  void Apply(VisualGDB.VisualGDBProjectSettings2 settings);
}
