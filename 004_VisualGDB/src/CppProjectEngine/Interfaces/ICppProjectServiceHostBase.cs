namespace CppProjectEngine.Interfaces
{
	/// <summary>
	/// What every code-sense host offers the engine: the dispatcher of the IDE's user-interface
	/// thread, and the directory that holds the product's data files (ClangEngineTuningInfo.xml).
	/// </summary>
	public interface ICppProjectServiceHostBase
	{
		UiDispatcher Dispatcher { get; }
		string ProductAppDataDirectory { get; }
	}
}
