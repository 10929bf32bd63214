/// <summary>
/// What an edit session hands out as its Navigator: the per-file annotation manager
/// (CodeAnnotationManager2) under its base type. Callers use it through the derived type only.
/// </summary>
public abstract class ManagerBase
{
}
