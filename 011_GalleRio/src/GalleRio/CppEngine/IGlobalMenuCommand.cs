namespace GalleRio.CppEngine
{
	/// <summary>
	/// Menu command
	/// </summary>
	public interface IGlobalMenuCommand
	{
		/// <summary>
		/// Determines whether the command should be shown
		/// </summary>
		bool IsVisible{get;}
		/// <summary>
		/// Executes command
		/// </summary>
		void Execute();
	}
}
