using System;

namespace CppLanguageService
{
	/// <summary>
	/// STAND-IN at the boundary of the code-database engine: opens a client (e.g. GlobalSymbolHandler)
	/// of one of the engine's databases. The engine is in no part, so the database is opened through
	/// the stand-in CodeDBManager and the client is the stand-in client with no engine behind it.
	/// </summary>
	public class CodeDBFactory
	{
		readonly CodeDBManager _Manager = new CodeDBManager();

		public T Open<T>(Func<CodeDBManager, CodeDBManager.DatabaseHandle> openDatabase, CodeDBKind kind) where T : class, new()
		{
			openDatabase(_Manager);
			return new T();
		}
	}
}
