/// <summary>
/// Picks a binder for a source node: a HostControl gets a targets-property, image-map folder or
/// value binder depending on the context's type, checked in that order.
/// </summary>
internal class ViewBinderFactory : BinderFactoryBase
{
	public override Binder CreateBinder(SourceNode node, BindingContext context)
	{
		var host = node as HostControl;
		if (host != null)
		{
			var property = context as BindingDescriptors.PropertyBinding;
			if (property != null && HostControl.IsTargetsProperty(property))
				return new SdkTargetsNode(host, property);

			var imageBinding = context as ImageMap<SourceNode, ImageSources.ImageIndex, BindingDescriptors.ValueBinding>.ImageMapBinding;
			if (imageBinding != null)
				return new SdkFolderNode(node, imageBinding, this);

			var value = context as BindingDescriptors.ValueBinding;
			if (value != null)
				return new ValueBinder(host, value);
		}
		// Non-host nodes and unmatched contexts fall through to the base factory.
		return base.CreateBinder(node, context);
	}
}
