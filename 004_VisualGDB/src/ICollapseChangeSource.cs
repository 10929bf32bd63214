/// <summary>
/// The side that folds or unfolds a region (ICollapsibleRegion.SetIsCollapsedWithNotification):
/// it is told of the change by its own action, so it is left out of the notification.
/// </summary>
public interface ICollapseChangeSource
{
}
