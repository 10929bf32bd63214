using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;

/// <summary>
/// An mbed unit test that the tree shows without a built test binary: an enabled test, whose
/// binary is still to come from the next build ("loading"), or a disabled one, shown by its path
/// as excluded.
/// </summary>
internal class TestFileInfo : IIdentifiable
{
	public readonly MbedTestCase TestCase;

	public readonly bool IsEnabled;

	public TestFileInfo(MbedTestCase testCase, bool isEnabled)
	{
		TestCase = testCase;
		IsEnabled = isEnabled;
	}

	public string UniqueID => TestCase.FullPath ?? TestCase.Name;
}
