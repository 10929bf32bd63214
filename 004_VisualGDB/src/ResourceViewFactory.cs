/*
 * Picks a view for a Host item by testing the node as surface, lookup slot, then texture,
 * returning the first match; anything else goes to the base factory.
 */
using System.Windows;
using System.Windows.Controls;

internal class ResourceViewFactory : RenderFactoryBase
{
	public override View CreateView(SourceItem item, IWorkspaceNode node)
	{
		var progress = item as Host;
		if (progress != null)
		{
			if (node is Imaging.Surface)
			{
				var t = node as Imaging.Surface;
				// A surface that fails Host.h falls through to the slot and texture checks instead
				// of returning.
				if (Host.h(t))
					return new SpriteView(progress, t);
			}

			var slot = node as Lookup<SourceItem, us.ImageIndex, Imaging.Texture>.Slot;
			if (slot != null)
				return new ViewAdapter(item, slot, this);

			var texture = node as Imaging.Texture;
			if (texture != null)
				return new TextureView(progress, texture);
		}

		return base.CreateView(item, node);
	}
}
