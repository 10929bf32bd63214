/// <summary>
/// Five values numbered 1 to 5, so a default instance holds unnamed 0.
/// </summary>
public enum ChoiceKind
{
  Choice1 = 1,
  Choice2 = 2,
  Choice3 = 3,
  Choice4 = 4,
  Choice5 = 5,
}
