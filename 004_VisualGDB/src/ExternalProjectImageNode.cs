/// <summary>
/// Tree node for an external project image that passes name changes and image lookups to its
/// provider, using the node's Context as the key. Images are resolved again on every access and are
/// never cached, so results follow the provider's current state.
/// </summary>
internal class ExternalProjectImageNode : ImageIndexBaseNode<ProjectImageContext, ImageIndexes.ExternalProjectImageIndex, ExternalProjectImageKey>
{
    public ExternalProjectImageNode(ProjectImageContext context, ImageIndexNodeCore<ProjectImageContext, ImageIndexes.ExternalProjectImageIndex, ExternalProjectImageKey>.Entry entry, ParentNode parent)
        : base(context, entry, parent)
    {
    }

    public override void ApplyName(string name)
    {
        base.ApplyName(name);
        // The base class handles the name first, then the provider stores the new name for this
        // context.
        Provider.SetName(Context, name);
    }

    protected override bool HasResolvedImage
    {
        get
        {
            ResolvedImageInfo image;
            return Provider.Images.TryResolve(Context, out image);
        }
    }

    public override ResolvedImageInfo ResolvedImage
    {
        get
        {
            ResolvedImageInfo image;
            if (!Provider.Images.TryResolve(Context, out image))
                return ResolvedImageInfo.Empty;
            return image;
        }
    }

    protected override ImageRequest CreateRequest(ImageIndexNodeCore<ProjectImageContext, ImageIndexes.ExternalProjectImageIndex, ExternalProjectImageKey>.Entry entry, bool forceRebuild)
    {
        // The plain request passes a null name and forwards forceRebuild.
        return Provider.Images.CreateRequest(entry, null, forceRebuild);
    }

    protected override ImageRequest CreateNamedRequest(ImageIndexNodeCore<ProjectImageContext, ImageIndexes.ExternalProjectImageIndex, ExternalProjectImageKey>.Entry entry, string name)
    {
        // A named request always passes false for the rebuild flag.
        return Provider.Images.CreateRequest(entry, name, false);
    }
}
