/*
 * Something that reacts to a click through one parameterless handler.
 */
namespace CppProjectEngine.CodeJumps
{
	public interface IClickableEntity
	{
		void HandleClick();
	}
}
