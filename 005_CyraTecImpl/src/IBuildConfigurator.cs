/*
 * Describes an internal build configurator that exposes template items and template groups, an
 * active flag and a ConfigurationFlags kind, along with Build and ResolvePair operations.
 */
using Microsoft.VisualStudio.Shell.Interop;
using ZalmeZa;
using GalleRio;
using GalleRio.CppEngine;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using VisualGDB.WPF.Adornments;
using CompilerFlagChunkForCodeSense = CppProjectEngine.Interfaces.CompilerFlagChunkForCodeSense;
using CompilerFlagsForCodeSense = CppProjectEngine.Interfaces.CompilerFlagsForCodeSense;
using ZalmeZa.Editor.Coordinates;

internal interface IBuildConfigurator
{
	TemplateCatalog.TemplateItem[] Entries
	{
		get;
	}

	bool IsActive
	{
		get;
	}

	TemplateCatalog.TemplateGroup[] Descriptors
	{
		get;
	}

	ConfigurationFlags Kind
	{
		get;
	}

	/// <summary>
	/// Takes flags, a force switch and configuration and platform names, and returns an
	/// IBuildResult.
	/// </summary>
	IBuildResult Build(ConfigurationFlags flags, bool force, string configuration, string platform);

	/// <summary>
	/// Returns two string arrays as one key/value pair, computed from input paths, a directory and
	/// a suffix.
	/// </summary>
	System.Collections.Generic.KeyValuePair<string[], string[]> ResolvePair(string[] paths, string directory, string suffix);
}
