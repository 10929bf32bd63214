/// <summary>
/// An IComponentHost2 that adds a single parameterless Refresh call.
/// </summary>
interface IRefreshable : IComponentHost2
{
  void Refresh();
}
