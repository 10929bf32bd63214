using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;

/// <summary>
/// One mbed unit test of a target or library: the test case mbed reported and the code-model node
/// of the test binary built for it (null when no binary matched the test's path).
/// </summary>
internal class ProjectEntry3
{
	public MbedTestCase TestCase;

	public CodeModel2.ItemTreeNode Node;
}
