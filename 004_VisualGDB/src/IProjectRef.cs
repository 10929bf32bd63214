using CppProjectEngine.Interfaces;
using ZalmeZa.Documents;

/// <summary>
/// The project that a ProjectCodeSense serves: its file, its directory and the front end that
/// owns it.
/// </summary>
public interface IProjectRef
{
	DocumentPath Path { get; }
	string Directory { get; }
	IProjectFrontend Project { get; }
}
