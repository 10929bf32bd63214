using VisualGDB.TestEngine;

/// <summary>
/// A project subsystem that gives its projects a unit test framework.
/// </summary>
internal interface ITestFrameworkSource
{
	/// <summary>
	/// The test framework of the project: the explicit definition when one is given, else the one
	/// that the pending settings (null: the saved ones) select; null for none.
	/// </summary>
	TestFrameworkSettings CreateTestFramework(PathSegments segments, object settings, TestFrameworkDefinition definition);
}
