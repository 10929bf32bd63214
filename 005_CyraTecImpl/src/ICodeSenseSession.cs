/*
 * Describes a disposable per-project session that holds compiler flags, defines and files, which
 * can be changed piece by piece or refreshed. Flags can be set for the whole project, or one chunk
 * can be replaced, and single includes or defines can be switched on or off.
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

internal interface ICodeSenseSession : System.IDisposable
{
	string[] Defines
	{
		get;
	}

	string ProjectFile
	{
		get;
	}

	bool IsValid
	{
		get;
	}

	void ReplaceFlagChunk(CompilerFlagChunkForCodeSense oldChunk, CompilerFlagChunkForCodeSense newChunk);

	/// <summary>
	/// Each pair maps a string key to its flags; because this is a list, order is kept and repeated
	/// keys are not rejected by the type.
	/// </summary>
	void SetProjectFlags(System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, CompilerFlagsForCodeSense>> flags);

	void SetIncludeFlag(string path, bool enabled);

	void RemoveFile(string path);

	void SetDefineFlag(string define, bool enabled);

	void AddFiles(System.Collections.Generic.List<string> files);

	void SetFileProperty(string path, string value);

	System.Collections.Generic.List<string> GetIncludePaths();

	bool ApplySettings(PerProjectCodeSenseSettings settings);

	void Refresh();
}
