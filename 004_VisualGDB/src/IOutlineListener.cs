/// <summary>
/// Hears of the outline of an open file each time a check parse reported it to the editor
/// (EditorContext.OutlineListener; none by default).
/// </summary>
public interface IOutlineListener
{
	void OnOutlineUpdated(ISemanticOutline outline);
}
