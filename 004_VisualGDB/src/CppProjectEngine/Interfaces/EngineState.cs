/*
 * Lists engine states; Inactive is first, so it is the default value.
 */
namespace CppProjectEngine.Interfaces
{
	public enum EngineState
	{
		Inactive,
		Active,
		Error,
	}
}
