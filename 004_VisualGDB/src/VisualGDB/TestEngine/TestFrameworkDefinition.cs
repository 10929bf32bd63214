using System.Collections.Generic;
using BSPEngine;

namespace VisualGDB.TestEngine
{
	/// <summary>
	/// A unit test framework that projects can use (its TestFramework.xml, or one of the built-in
	/// definitions).
	/// </summary>
	public class TestFrameworkDefinition
	{
		public string ID;
		public string Name;
		/// <summary>
		/// What every platform shares; a platform's own settings are merged after it.
		/// </summary>
		public TestPlatform Common;
		public TestPlatform Embedded;

		/// <summary>
		/// How the tests of one kind of target are built, selected and reported.
		/// </summary>
		public class TestPlatform
		{
			public string[] IncludeLines;
			public string[] InitializationLines;
			public TestFrameworkSample[] Samples;
			public PropertyList ConfigurableProperties;
			public TestSelectionModeBase TestSelection;
			public TestReportChannelBase TestReportChannel;
			public TestHook[] TestHooks;
		}

		public class TestFrameworkSample
		{
			public string[] Files;
		}

		/// <summary>
		/// The lines a test program's main file gets, merged from the platforms in order.
		/// </summary>
		public class TestPlatformBuild
		{
			public List<string> IncludeLines = new List<string>();
			public List<string> InitializationLines = new List<string>();

			public void MergeWith(TestPlatform platform)
			{
				if (platform == null)
					return;
				if (platform.IncludeLines != null)
					IncludeLines.AddRange(platform.IncludeLines);
				if (platform.InitializationLines != null)
					InitializationLines.AddRange(platform.InitializationLines);
			}
		}
	}
}
