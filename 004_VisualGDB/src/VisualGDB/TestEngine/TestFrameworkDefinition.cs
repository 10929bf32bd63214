using System.Collections.Generic;
using System.Linq;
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
		/// The version of the framework's package (shown on its reference node's properties).
		/// </summary>
		public string Version;
		/// <summary>
		/// What every platform shares; a platform's own settings are merged after it.
		/// </summary>
		public TestPlatform Common;
		public TestPlatform Embedded;
		public TestPlatform Linux;
		public TestPlatform Windows;
		public TestPlatform Android;
		/// <summary>
		/// The framework's files that are added to a project only when their condition holds.
		/// </summary>
		public FileCondition[] FileConditions;

		/// <summary>
		/// How the tests of one kind of target are built, selected and reported.
		/// </summary>
		public class TestPlatform
		{
			public string[] IncludeLines;
			public string[] InitializationLines;
			public string[] AdditionalSourceFiles;
			public string[] AdditionalHeaderFiles;
			public string[] AdditionalIncludeDirs;
			public string[] AdditionalPreprocessorMacros;
			public string[] AdditionalLibraries;
			/// <summary>
			/// The embedded frameworks the tests need, as "ID" or "ID@minimum version".
			/// </summary>
			public string[] RequiredFrameworks;
			public TestFrameworkSample[] Samples;
			public PropertyList ConfigurableProperties;
			public TestSelectionModeBase TestSelection;
			public TestReportChannelBase TestReportChannel;
			public TestHook[] TestHooks;
			/// <summary>
			/// How the tests are found in the built program: each function symbol whose name
			/// matches is a test; the group "name" gives the test's name (else the whole symbol),
			/// the group "suite" its suite.
			/// </summary>
			public string TestSymbolRegex;

			/// <summary>
			/// The settings of a platform over the common ones: lists are joined (the common
			/// entries first), the platform's own selection, channel and properties win where set.
			/// </summary>
			public static TestPlatform Merge(TestPlatform common, TestPlatform platform)
			{
				if (common == null)
					return platform;
				return new TestPlatform
				{
					IncludeLines = Join(common.IncludeLines, platform.IncludeLines),
					InitializationLines = Join(common.InitializationLines, platform.InitializationLines),
					AdditionalSourceFiles = Join(common.AdditionalSourceFiles, platform.AdditionalSourceFiles),
					AdditionalHeaderFiles = Join(common.AdditionalHeaderFiles, platform.AdditionalHeaderFiles),
					AdditionalIncludeDirs = Join(common.AdditionalIncludeDirs, platform.AdditionalIncludeDirs),
					AdditionalPreprocessorMacros = Join(common.AdditionalPreprocessorMacros, platform.AdditionalPreprocessorMacros),
					AdditionalLibraries = Join(common.AdditionalLibraries, platform.AdditionalLibraries),
					RequiredFrameworks = Join(common.RequiredFrameworks, platform.RequiredFrameworks),
					Samples = Join(common.Samples, platform.Samples),
					TestHooks = Join(common.TestHooks, platform.TestHooks),
					ConfigurableProperties = platform.ConfigurableProperties ?? common.ConfigurableProperties,
					TestSelection = platform.TestSelection ?? common.TestSelection,
					TestReportChannel = platform.TestReportChannel ?? common.TestReportChannel,
					TestSymbolRegex = platform.TestSymbolRegex ?? common.TestSymbolRegex,
				};
			}

			static T[] Join<T>(T[] first, T[] second)
			{
				if (first == null)
					return second;
				if (second == null)
					return first;
				return first.Concat(second).ToArray();
			}
		}

		public class TestFrameworkSample
		{
			public string[] Files;
		}

		/// <summary>
		/// The lines a test program's main file gets and the samples it may copy, merged from the platforms in order.
		/// </summary>
		public class TestPlatformBuild
		{
			public List<string> IncludeLines = new List<string>();
			public List<string> InitializationLines = new List<string>();
			public List<TestFrameworkSample> Samples = new List<TestFrameworkSample>();

			public void MergeWith(TestPlatform platform)
			{
				if (platform == null)
					return;
				if (platform.IncludeLines != null)
					IncludeLines.AddRange(platform.IncludeLines);
				if (platform.InitializationLines != null)
					InitializationLines.AddRange(platform.InitializationLines);
				if (platform.Samples != null)
					Samples.AddRange(platform.Samples);
			}
		}
	}
}
