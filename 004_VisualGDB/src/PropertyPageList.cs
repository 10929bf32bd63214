using System.Collections.Generic;

/// <summary>
/// The property pages that the subsystems of a project add for it (INodeProcessor.Process), each
/// through the descriptor that creates the page on demand.
/// </summary>
internal class PropertyPageList : List<IPropertyPageDescriptor>
{
}
