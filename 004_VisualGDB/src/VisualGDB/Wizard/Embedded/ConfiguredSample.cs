using System.Collections.Generic;
using BSPEngine;
using VisualGDB.WPF.Wizards.Embedded;

namespace VisualGDB.Wizard.Embedded
{
	/// <summary>
	/// The sample that the classic embedded wizard makes the project from: the sample itself, the
	/// values its $$...$$ parameters take, and the frameworks it needs with their property values.
	/// </summary>
	public class ConfiguredSample
	{
		public EmbeddedBSPSamplePage.BSPSample Sample;
		public Dictionary<string, string> Parameters;
		public EmbeddedFramework[] Frameworks;
		public Dictionary<string, string> FrameworkParameters;
	}
}
