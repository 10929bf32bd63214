/*
 * CodeSense settings: compiler flags, preprocessor defines and include paths, set one at a time or
 * as a whole, queried, reset, or taken from a per-project profile.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// It extends IDisposable, so its holder disposes it when done.
/// </summary>
internal interface ICodeSenseSettings : IDisposable
{
	void SetCompilerFlagChunks(Dravidor.ProjectSystems.CodeModel.Reconstructed.CompilerFlagChunkForCodeSense a, Dravidor.ProjectSystems.CodeModel.Reconstructed.CompilerFlagChunkForCodeSense b);
	void SetPreprocessorDefines(System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, ValueKind>> a);
	void SetCompilerFlag(string a, bool b);
	void RemoveCompilerFlag(string a);
	/// <summary>
	/// The include paths come out two ways, as an array here and as a List from GetIncludePaths.
	/// </summary>
	string[] IncludePaths { get; }
	void SetIncludePath(string a, bool b);
	string Name { get; }
	void SetIncludePaths(System.Collections.Generic.List<string> a);
	System.Collections.Generic.List<string> GetIncludePaths();
	bool IsEnabled { get; }
	void Reset();
	bool ApplyProfile(CppProjectEngine.Interfaces.PerProjectCodeSenseSettings a);
	bool HasFlag(string a);
	ISettingsItem[] Profiles { get; }
}
