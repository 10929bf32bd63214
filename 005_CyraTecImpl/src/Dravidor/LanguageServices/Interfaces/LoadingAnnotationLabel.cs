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
/// Bridges the controller's label sink to a visible annotation label. The label text stays
/// "loading..." until ShowLabel is called.
/// </summary>
internal class LoadingAnnotationLabel : CodeJumpsController.ILabelSink
{
	public readonly CodeAnnotationLabel Label;

	private readonly CodeSenseBackend backend;

	private readonly CodeJumpsController.SearchTarget target;

	public event EventHandler Changed;

	public LoadingAnnotationLabel(CodeSenseBackend backend, CodeJumpsController.SearchTarget target)
	{
		this.backend = backend;
		this.target = target;
		// AlwaysRecreatePopupContent makes the label call CreatePopupContent on every popup
		// opening. Each opening therefore asks the controller again, instead of reusing a popup
		// built from older data.
		Label = new CodeAnnotationLabel("loading...", CreatePopupContent)
		{
			AlwaysRecreatePopupContent = true
		};
		// Disposing the label raises Changed, which lets whoever holds this sink find out that the
		// element is gone.
		Label.Disposed += OnLabelDisposed;
	}

	private object CreatePopupContent()
	{
		return backend.Plugin.r.ShowPopup(backend, target, null);
	}

	/// <summary>
	/// Changed is raised only here, so listeners see it only on disposal and never on content
	/// updates.
	/// </summary>
	private void OnLabelDisposed()
	{
		Changed?.Invoke(this, EventArgs.Empty);
	}

	public void ShowLabel(CodeJumpsController.LabelContent content)
	{
		// A null text still replaces the "loading..." placeholder, so the label never stays in the
		// loading state after content arrives.
		Label.Label = (content.Text ?? "loaded");
	}
}
