/*
 * Declares a delegate mapping one argument string to an array of strings.
 */
namespace BSPEngine
{
  public delegate string[] RunGCCWithEmptyInput(string arguments);
}
