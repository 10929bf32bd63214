/// <summary>
/// Base for settings folder nodes that passes its arguments to FolderNodeBase along with a new
/// NullSettingsSerializer, so subclasses never supply a serializer of their own.
/// </summary>
abstract class ProjectSettingsBase<_UnderlyingType> : FolderNodeBase<_UnderlyingType, BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2> where _UnderlyingType : class
{
    protected ProjectSettingsBase(BuildSystemBase manager, string name, ExternalProjectImages.ExternalProjectImageIndex directoryIcon, ExternalProjectImages.ExternalProjectImageIndex fileIcon, _UnderlyingType item, bool hidden = false) : base(manager, name, directoryIcon, fileIcon, new NullSettingsSerializer(), item, hidden)
    {
    }
}
