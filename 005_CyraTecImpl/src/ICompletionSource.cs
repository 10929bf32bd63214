/*
 * Describes a disposable completion list addressed by index. Count gives the valid range, and the
 * getters for each index return its title, description, image index and display text. The
 * interface also covers deciding on commit characters, committing text, creating a completion
 * session and matching typed text against the items.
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

public interface ICompletionSource : System.IDisposable
{
	int Count
	{
		get;
	}

	string GetTitle(int index);

	string GetDescription(int index);

	int GetImageIndex(int index);

	string GetDisplayText(int index);

	/// <summary>
	/// The nullable result allows a third answer besides true and false.
	/// </summary>
	bool? ShouldCommit(string text, int position, char ch);

	bool TryCommit(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, string text, int line, int column, char commitChar, out string result);

	CompletionSession CreateSession(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, Microsoft.VisualStudio.TextManager.Interop.IVsCompletionSet completionSet, System.Drawing.Point location, int position, System.Windows.Forms.ImageList imageList, bool autoComplete);

	bool SupportsFiltering
	{
		get;
	}

	bool TryMatch(string text, out int index, out bool isUnique);

	Descriptor GetDescriptor();
}
