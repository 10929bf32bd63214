using System.Collections.Generic;

/// <summary>
/// The property pages that the subsystems of a project add for it (INodeProcessor.Process), each
/// through the descriptor that creates the page on demand.
/// </summary>
internal class PropertyPageList : List<IPropertyPageDescriptor>
{
	/// <summary>
	/// The configuration whose pages are listed; the subsystems choose pages by its toolchain.
	/// </summary>
	public readonly PathSegments Context;

	public PropertyPageList(PathSegments context = null)
	{
		Context = context;
	}
}
