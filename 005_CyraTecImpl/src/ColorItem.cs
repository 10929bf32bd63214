/*
 * Describes one colour entry for classification: a name and group, foreground and background tones
 * from ClassificationTone, explicit foreground and background colours, span options, and optional
 * comment and documentation texts. The long constructor takes every value, and the short one fills
 * the rest with defaults.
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

/// <summary>
/// Every field is readonly, so an entry is fixed once built; changing a colour means building a new
/// value.
/// </summary>
public struct ColorItem
{
	public readonly string name;

	public readonly string group;

	public readonly ClassificationTone foregroundTone;

	public readonly ClassificationTone backgroundTone;

	public readonly System.Drawing.Color foregroundColor;

	public readonly System.Drawing.Color backgroundColor;

	public readonly SpanOptions options;

	public readonly string comment;

	public readonly string documentation;

	public ColorItem(string name, string group, ClassificationTone foregroundTone, ClassificationTone backgroundTone, System.Drawing.Color foregroundColor, System.Drawing.Color backgroundColor, SpanOptions options, string comment = null, string documentation = null, string reserved = null)
	{
		this.name = name;
		this.group = group;
		this.foregroundTone = foregroundTone;
		this.backgroundTone = backgroundTone;
		this.foregroundColor = foregroundColor;
		this.backgroundColor = backgroundColor;
		this.options = options;
		this.comment = comment;
		this.documentation = documentation;
	}

	/// <summary>
	/// The short form uses the name as the group as well, leaves both colours as Color.Empty and
	/// sets no span options. The reserved argument is not stored in either constructor.
	/// </summary>
	public ColorItem(string name, ClassificationTone foregroundTone, ClassificationTone backgroundTone, string comment = null, string reserved = null)
	{
		// The inner assignment sets group first, and its result, the name, then goes to name as
		// well, so both fields hold the same string.
		this.name = (group = name);
		this.foregroundTone = foregroundTone;
		this.backgroundTone = backgroundTone;
		foregroundColor = System.Drawing.Color.Empty;
		backgroundColor = System.Drawing.Color.Empty;
		options = SpanOptions.None;
		this.comment = comment;
		// A struct constructor must assign every field before it returns, which is why
		// documentation is set to null here instead of being left out.
		documentation = null;
	}
}
