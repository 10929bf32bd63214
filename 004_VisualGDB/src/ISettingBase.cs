/// <summary>
/// Marks an object as one editable setting of a settings or theme tree.
/// </summary>
public interface ISettingBase
{
}
