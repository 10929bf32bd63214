/// <summary>
/// A target node of the CMake tree that stands for the whole embedded target (the core target
/// that the BSP node is placed under), not for one of its parts.
/// </summary>
internal interface ITopLevelTargetNode
{
}
