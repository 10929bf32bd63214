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
/// Supplies the UI element for a code annotation lazily. The element starts as a "loading..."
/// label, and the real text is pushed in later through the label sink that is registered here.
/// </summary>
internal class LazyCodeAnnotation : CppProjectEngine.Annotations.ICodeAnnotation
{
	private readonly CodeJumpsService service;

	private readonly SymbolId target;

	private readonly ProjectCodeSense backend;

	private readonly int inTypePriority;

	private readonly int sortOrder;

	private readonly object typeKey = typeof(LazyCodeAnnotation);

	private readonly double initialHeight = 13.0;

	public object TypeKey => typeKey;

	public int InTypePriority => inTypePriority;

	public int SortOrder => sortOrder;

	public double InitialHeight => initialHeight;

	public LazyCodeAnnotation(CodeJumpsService service, ProjectCodeSense backend, SymbolId target)
	{
		this.service = service;
		this.backend = backend;
		this.target = target;
	}

	/// <summary>
	/// Each call builds a fresh label and registers it with the service, so every created
	/// element gets its own content update. Registration happens before the element is returned, so
	/// content that is already known can reach it at once.
	/// </summary>
	public System.Windows.FrameworkElement CreateInstance()
	{
		LoadingAnnotationLabel label = new LoadingAnnotationLabel(service, backend, target);
		service.TrackTarget(backend, target, label);
		return label.Label;
	}
}
