/*
 * Round-trips project subsystem settings through XmlSerializer and checks that the test-case state
 * dictionary keeps each key with its state.
 */
using System.IO;
using System.Xml.Serialization;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;
using Xunit;

public class MbedSettingsTests
{
	[Fact]
	public void TestCaseChoicesSurviveTheProjectFile()
	{
		var settings = new MbedProjectSubsystemSettings { ProjectModeSettings = new MbedProjectModeSettings() };
		settings.ProjectModeSettings.TestCaseStateDictionary["tests-basic"] = MbedTestCaseState.Disabled;
		// The empty-string key must come back as an entry of its own, separate from tests-basic,
		// so the loaded count stays two.
		settings.ProjectModeSettings.TestCaseStateDictionary[""] = MbedTestCaseState.Hidden;

		var serializer = new XmlSerializer(typeof(MbedProjectSubsystemSettings));
		var writer = new StringWriter();
		serializer.Serialize(writer, settings);
		var loaded = (MbedProjectSubsystemSettings)serializer.Deserialize(new StringReader(writer.ToString()));

		Assert.Equal(2, loaded.ProjectModeSettings.TestCaseStateDictionary.Count);
		Assert.Equal(MbedTestCaseState.Disabled, loaded.ProjectModeSettings.TestCaseStateDictionary["tests-basic"]);
		Assert.Equal(MbedTestCaseState.Hidden, loaded.ProjectModeSettings.TestCaseStateDictionary[""]);
	}
}
