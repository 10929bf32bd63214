namespace CppLanguageService
{
	/// <summary>
	/// STAND-IN at the boundary of the code-database engine: the engine's database manager, asked by
	/// CodeDBFactory.Open to open the solution's database. The engine is in no part; the handle only
	/// records which solution was asked for.
	/// </summary>
	public class CodeDBManager
	{
		public class DatabaseHandle
		{
			public readonly object SolutionOptions;

			public DatabaseHandle(object solutionOptions)
			{
				SolutionOptions = solutionOptions;
			}
		}

		public DatabaseHandle OpenProjectDB(object solutionOptions) => new DatabaseHandle(solutionOptions);
	}
}
