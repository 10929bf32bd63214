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
/// Bridges CodeJumpsService's label host to a visible annotation label. The label text stays
/// "loading..." until UpdateContent is called.
/// </summary>
internal class LoadingAnnotationLabel : LabelHost
{
	public readonly CodeAnnotationLabel Label;

	private readonly CodeJumpsService service;

	private readonly ProjectCodeSense backend;

	private readonly SymbolId target;

	public event EventHandler Disposed;

	public LoadingAnnotationLabel(CodeJumpsService service, ProjectCodeSense backend, SymbolId target)
	{
		this.service = service;
		this.backend = backend;
		this.target = target;
		// AlwaysRecreatePopupContent makes the label call CreatePopupContent on every popup
		// opening. Each opening therefore asks the service again, instead of reusing a popup
		// built from older data.
		Label = new CodeAnnotationLabel("loading...", CreatePopupContent)
		{
			AlwaysRecreatePopupContent = true
		};
		// Disposing the label raises Disposed, which lets the service stop tracking the target.
		Label.Disposed += OnLabelDisposed;
	}

	private object CreatePopupContent()
	{
		return service.CreatePopup(backend, target, null);
	}

	/// <summary>
	/// Disposed is raised only here, so listeners see it only on disposal and never on content
	/// updates.
	/// </summary>
	private void OnLabelDisposed()
	{
		Disposed?.Invoke(this, EventArgs.Empty);
	}

	public void UpdateContent(LabelContent content)
	{
		// A null text still replaces the "loading..." placeholder, so the label never stays in the
		// loading state after content arrives.
		Label.Label = (content.Text ?? "loaded");
	}
}
