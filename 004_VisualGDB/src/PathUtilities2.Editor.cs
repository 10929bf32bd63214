using System;
using System.Collections.Generic;
using System.IO;
using MeldeTia.Tools;

/// <summary>
/// What the editors of the open files (016 CppEditorAdapter, RenamePreview) ask the code sense
/// host: the code annotation providers shown over the files' lines, whether the preprocessor lens
/// follows the caret, and file paths as the user reads them.
/// </summary>
public partial class PathUtilities2
{
	readonly List<IAnnotationProvider2> _AnnotationProviders = new List<IAnnotationProvider2>();

	/// <summary>
	/// The sources of code annotations (e.g. the stack usage annotator) whose annotations the open
	/// files show over their lines (EditorAnnotationSource).
	/// </summary>
	public IAnnotationProvider2[] AnnotationProviders
	{
		get
		{
			lock (_AnnotationProviders)
				return _AnnotationProviders.ToArray();
		}
	}

	/// <summary>
	/// Raised when a provider is registered or leaves.
	/// </summary>
	public event Action AnnotationProvidersChanged;

	/// <summary>
	/// Shows a provider's annotations in the open files until the result is disposed.
	/// </summary>
	public IDisposable RegisterAnnotationProvider(IAnnotationProvider2 provider)
	{
		lock (_AnnotationProviders)
			_AnnotationProviders.Add(provider);
		AnnotationProvidersChanged?.Invoke();
		return new ActionDisposable(() =>
		{
			bool removed;
			lock (_AnnotationProviders)
				removed = _AnnotationProviders.Remove(provider);
			if (removed)
				AnnotationProvidersChanged?.Invoke();
		});
	}

	/// <summary>
	/// The preprocessor lens window is shown: moving the caret to another line expands the
	/// selection there again (CppEditorAdapter.OnCaretLineChanged).
	/// </summary>
	public bool IsPreprocessorLensShown => CppProjectEngine.GUI.Legacy.PreprocessorLensControl.IsShown;

	/// <summary>
	/// A path as the user reads it: without surrounding blanks and trailing separators, with its
	/// "." and ".." parts resolved (a Unix path of a remote machine keeps its '/' separators); a path
	/// that cannot be resolved stays as it was.
	/// </summary>
	public static string HumanFriendlyTrimmedPath(string path)
	{
		if (string.IsNullOrEmpty(path))
			return path;
		string trimmed = path.Trim();
		if (trimmed.Length > 1)
			trimmed = trimmed.TrimEnd('\\', '/');
		if (trimmed.Length == 2 && trimmed[1] == ':')
			trimmed += "\\";
		try
		{
			return NormalizePath(trimmed);
		}
		catch (Exception)
		{
			return trimmed;
		}
	}
}
