/*
 * Labelled commands: one executed directly, one handled as a top bar click.
 */
namespace CppProjectEngine.Interfaces
{
	public interface INamedCommand
	{
		string Text { get; }
		void Execute();
	}

	public interface ITopBarButton : ITopBarControl
	{
		string Text { get; }
		void HandleClick();
	}
}
