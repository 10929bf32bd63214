/// <summary>
/// An object whose anchors change which lines an editor view shows (it folds or inserts lines), so
/// the view lists its lines again when one is added.
/// </summary>
public interface IStructuralAugmentation : ITrackedObject
{
}
