/*
 * Turns clicks on reference tags in the session's prompt into actions on the host, picking the
 * action by the kind of reference the tag carries. ShouldSkip lets the base class skip link
 * handling when there is no prompt model or it has no references.
 */
using ObroVex.Session;
using GardaTec.Editor;

internal class PromptReferenceLinkSource : TagBasedLinkSource
{
	private ObroVex.GUI.ToolWindows.AdvancedLinearSessionWindow.ModelImpl _model;

	public PromptReferenceLinkSource(ObroVex.GUI.ToolWindows.AdvancedLinearSessionWindow.ModelImpl model)
	{
		_model = model;
	}

	protected override bool ShouldSkip()
	{
		// The null-conditional makes a missing SessionModel count the same as a missing prompt
		// model, so both cases skip.
		var promptModel = _model.SessionModel?.PromptModel;
		if (promptModel == null)
			return true;

		var references = promptModel.GetReferences();
		return references == null || references.Count == 0;
	}

	protected override void HandleClick(GardaTec.Editor.TokenSpan tag)
	{
		// Tags that are not ReferenceResolver instances are ignored without any action.
		var resolver = tag as ReferenceResolver;
		if (resolver != null)
		{
			var reference = resolver.Reference;

			if (reference is PromptBasedReference.TechniqueReference techRef)
				_model.SessionModel.Host.RunQuery(new TagQuery(techRef));
			else if (reference is PromptBasedReference.FileReference fileRef && fileRef.FullPath.IsValid)
				_model.SessionModel.Host.Editor.OpenFile(fileRef.FullPath, -1, -1);
			else if (reference is PromptBasedReference.SymbolReference symbolRef)
				_model.SessionModel.RequestContext.NavigateToScope(symbolRef.ToPersistentScope(_model.SessionModel.StepCount).ComputeKey());
		}
	}
}
