/// <summary>
/// Something an augmentation attaches to a line of an editor view (a slot of
/// LineModel.CollectionItem): lines inserted before it (ITargetProvider) or a highlight kind
/// (IEnumSelector).
/// </summary>
public interface IOptionSource : LineElement2
{
}
