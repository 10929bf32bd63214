/// <summary>
/// A target node that stands at the top of an embedded project's tree (CoreTargetItem: the
/// embedded executable, with its BSP node put under it).
/// </summary>
internal interface ITopLevelTargetNode
{
}
