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

/// <summary>
/// Completion source backed by a plain list. It does no filtering, matching or committing of its
/// own, and derived classes override the members they need.
/// </summary>
public class ListCompletionSource2 : ICompletionSource
{
	protected List<CompletionEntry> entries;

	/// <summary>
	/// The entries list is not copied, so later changes the caller makes to that list show up here.
	/// A null list makes Count throw.
	/// </summary>
	public virtual int Count => entries.Count;

	public ListCompletionSource2(List<CompletionEntry> entries)
	{
		this.entries = entries;
	}

	/// <summary>
	/// An out-of-range index yields an empty string rather than throwing. GetTitle and
	/// GetDescription follow the same rule, and GetImageIndex returns -1.
	/// </summary>
	public virtual string GetDisplayText(int index)
	{
		if (index >= 0 && index < entries.Count)
		{
			return entries[index].Text;
		}
		return string.Empty;
	}

	public virtual int GetImageIndex(int index)
	{
		if (index >= 0 && index < entries.Count)
		{
			return entries[index].ImageIndex;
		}
		return -1;
	}

	public virtual string GetTitle(int index)
	{
		if (index >= 0 && index < entries.Count)
		{
			return entries[index].Title;
		}
		return string.Empty;
	}

	public virtual string GetDescription(int index)
	{
		if (index >= 0 && index < entries.Count)
		{
			return entries[index].Description;
		}
		return string.Empty;
	}

	/// <summary>
	/// Always reports no match, with index 0 and isUnique false. This is consistent with
	/// SupportsFiltering being false.
	/// </summary>
	public virtual bool TryMatch(string text, out int index, out bool isUnique)
	{
		index = 0;
		isUnique = false;
		return false;
	}

	public virtual bool SupportsFiltering => false;

	/// <summary>
	/// Derived classes must override this before a session can be created from the list.
	/// </summary>
	public virtual CompletionSession CreateSession(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, Microsoft.VisualStudio.TextManager.Interop.IVsCompletionSet completionSet, System.Drawing.Point location, int position, System.Windows.Forms.ImageList imageList, bool autoComplete)
	{
		throw new NotSupportedException();
	}

	public virtual void Dispose()
	{
	}

	public virtual bool TryCommit(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, string text, int line, int column, char commitChar, out string result)
	{
		result = null;
		return false;
	}

	/// <summary>
	/// Returning null leaves the commit decision to the caller.
	/// </summary>
	public virtual bool? ShouldCommit(string text, int position, char ch)
	{
		return null;
	}

	public Descriptor GetDescriptor()
	{
		return default(Descriptor);
	}
}
