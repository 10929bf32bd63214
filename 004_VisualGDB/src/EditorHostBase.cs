/// <summary>
/// Base of the providers of settings editors that the IDE opens in tabs of their own by a
/// provider ID and a sub-path (AugmentationEditorHost: the AI guidelines, techniques, quick-edit
/// templates and build-message regex sheets).
/// </summary>
public abstract class EditorHostBase
{
}
