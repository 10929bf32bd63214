using System;
using BSPEngine;

/// <summary>
/// Keeps the generated build files of framework packages and projects (their CMake rules) in
/// step with their definitions.
/// </summary>
internal static class FrameworkFileChecks
{
	/// <summary>
	/// Writes the CMake rules for the package (or, without one, for the project at path); with
	/// force, also where they exist already.
	/// </summary>
	public static void b(EmbeddedFrameworkPackage package, string path, bool force)
	{
		// The rules are generated from the CMake templates of the BSP engine, which this build
		// does not hold.
		throw new NotSupportedException("Cannot regenerate the CMake files for " + (package?.PackageID ?? path) + ": this build has no CMake rule generator for framework packages");
	}

	/// <summary>
	/// Writes the CMake rules for the test framework (or, without one, for the one installed at
	/// path); with force, also where they exist already.
	/// </summary>
	public static void a(VisualGDB.TestEngine.TestFrameworkDefinition framework, string path, bool force)
	{
		// Generated from the same CMake templates as the framework packages' rules.
		throw new NotSupportedException("Cannot regenerate the CMake files for " + (framework?.ID ?? path) + ": this build has no CMake rule generator for test frameworks");
	}
}
