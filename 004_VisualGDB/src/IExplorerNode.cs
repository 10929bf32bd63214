/// <summary>
/// One of the roles that the Vitis tree nodes' class lines name (DomainItem, TargetItemBase); no
/// file calls a member through it, so it declares none.
/// </summary>
internal interface IExplorerNode
{
}
