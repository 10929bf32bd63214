using System;

/// <summary>
/// An editor view that augmentation sets can change: they attach elements to its lines, insert
/// lines and fold text; Changed is raised whenever what it shows changes.
/// </summary>
public interface IAugmentableView
{
	event EventHandler<ViewChangedEventArgs> Changed;

	PromptDocumentHandle CreateAugmentation(DocumentRenderer renderer);
}
