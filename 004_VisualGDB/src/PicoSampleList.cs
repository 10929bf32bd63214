using System.Linq;
using VisualGDB.Integration.RaspberryPi.Project;
using VisualGDB.WPF.Wizards.Common;

/// <summary>
/// The examples of a Pico SDK checkout (its examples folder, as CMakeConfigurator finds them) as
/// the sample page of the new project wizard lists them.
/// </summary>
internal class PicoSampleList : ISampleList
{
	readonly string m_SdkDirectory;

	public PicoSampleList(string sdkDirectory)
	{
		m_SdkDirectory = sdkDirectory;
	}

	public GenericSampleSelectionPage.SampleObject[] LoadSamples()
	{
		if (m_SdkDirectory == null)
			return new GenericSampleSelectionPage.SampleObject[0];
		return new CMakeConfigurator(PicoSDKRules.Instance, m_SdkDirectory).LoadExamples()
			.Select(e => new GenericSampleSelectionPage.SampleObject(e.Name, e.GetDescription(), e.Path))
			.ToArray();
	}
}
