/// <summary>
/// The editor's manager of over-line annotations (exported by AdornmentTaggerProvider and reached
/// through DebugIntegration.AnnotationManager): the sources registered with it are shown in every
/// C/C++ and disassembly view.
/// </summary>
public interface AnnotationManager
{
	void RegisterProject(OverLineAnnotatable tracker);

	void UnregisterProject(OverLineAnnotatable tracker);

	/// <summary>
	/// Lets the annotations show in the IDE's own C/C++ editor too.
	/// </summary>
	void EnableCppTagging();
}
