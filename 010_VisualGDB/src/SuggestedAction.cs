/*
 * Adapts an IUniversalSmartTagAction to the editor's light bulb ISuggestedAction interface.
 * Display text and invocation are delegated to the wrapped action. Its nested actions become a
 * single action set of further SuggestedAction wrappers, titled with the parent's text, so nesting
 * can go to any depth.
 */
using System;
using System.Linq;
using System.Threading;
using Microsoft.VisualStudio.Language.Intellisense;
using MeldeTia.Tools;
using GalleRio;

internal class SuggestedAction : ISuggestedAction
{
	IUniversalSmartTagAction provider;

	public SuggestedAction(IUniversalSmartTagAction provider)
	{
		this.provider = provider;
	}

	/// <summary>
	/// Underscores are doubled so the menu shows them literally instead of treating them as
	/// access-key markers, for example a_b becomes a__b and displays as a_b.
	/// </summary>
	public string DisplayText => provider.Text?.Replace("_", "__");

	public bool HasActionSets => !provider.NestedActions.IsNullOrEmpty();

	public bool HasPreview => true;

	public string IconAutomationText => null;
	public Microsoft.VisualStudio.Imaging.Interop.ImageMoniker IconMoniker => new Microsoft.VisualStudio.Imaging.Interop.ImageMoniker();

	public string InputGestureText => null;

	public void Dispose()
	{
	}

	public System.Threading.Tasks.Task<System.Collections.Generic.IEnumerable<SuggestedActionSet>> GetActionSetsAsync(CancellationToken cancellationToken)
	{
		var res = provider.NestedActions;
		// With no nested actions an empty array is returned, never null.
		return System.Threading.Tasks.Task.FromResult<System.Collections.Generic.IEnumerable<SuggestedActionSet>>(
			res.IsNullOrEmpty()
			? new SuggestedActionSet[0]
			: new[] { new SuggestedActionSet(res.Select(x => new SuggestedAction(x)), provider.Text) });
	}

	public System.Threading.Tasks.Task<object> GetPreviewAsync(CancellationToken cancellationToken)
	{
		return System.Threading.Tasks.Task.FromResult<object>(null);
	}

	public void Invoke(CancellationToken cancellationToken)
	{
		provider.Invoke();
	}

	public bool TryGetTelemetryId(out Guid telemetryId)
	{
		telemetryId = Guid.Empty;
		return false;
	}
}
