/// <summary>
/// Five stages numbered 1 to 5, so the default value 0 names none.
/// </summary>
public enum ParseStage
{
  Choice1 = 1,
  Choice2 = 2,
  Choice3 = 3,
  Choice4 = 4,
  Choice5 = 5,
}
