/// <summary>
/// A provider of settings editors whose documents (IBuildable) the IDE shows, saves and asks for
/// their unsaved state (AugmentationEditorHost).
/// </summary>
public interface IEditorHost2
{
}
