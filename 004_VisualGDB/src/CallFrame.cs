/// <summary>
/// A unit test found in a test program: its unique ID, its name and suite, where it is defined,
/// its attributes, and the test definition that runs it (such as an EmbeddedIntegrationTest).
/// A test program reports a running test by its number and reference address, or by its ID
/// (see TestReportingProtocolReader.TestStartingPacket).
/// </summary>
public struct CallFrame
{
	/// <summary>
	/// The unique ID of the test; null in default(CallFrame), which stands for no test.
	/// </summary>
	public string TestID;
	/// <summary>
	/// Another ID the test framework gives the test (the one an argument-based test selection may
	/// pass to the program); null where it has none.
	/// </summary>
	public string SecondaryID;
	public string Name;
	/// <summary>
	/// The test suite (test group) the test belongs to; null for a test outside any suite.
	/// </summary>
	public string SuiteName;
	public string FilePath;
	public int LineNumber;
	public string[] Attributes;
	/// <summary>
	/// The number of the test inside the test program.
	/// </summary>
	public uint NumericID;
	/// <summary>
	/// The address of the test's code in the test program, where the program knows it.
	/// </summary>
	public ulong? ReferenceAddress;
	public VisualGDB.Backend.Embedded.IntegrationTests.VisualGDBTestSet.Test Test;

	/// <summary>
	/// Whether the test program reported this test: the same number, and the same reference
	/// address where both sides have one.
	/// </summary>
	public bool Matches(uint testID, ulong? referenceAddress)
	{
		if (TestID == null || NumericID != testID)
			return false;
		if (referenceAddress.HasValue && ReferenceAddress.HasValue)
			return referenceAddress.Value == ReferenceAddress.Value;
		return true;
	}

	public override string ToString() => TestID ?? "(no test)";
}
