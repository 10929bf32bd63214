using System.Collections.Generic;
using System.Linq;

// new type handler with custom sub-project creation and handling
class RaspberryPiProjectNode : CSubProjectTypeHandler
{
    // constructor
    public RaspberryPiProjectNode(HostControl host, BindingDescriptors descriptors)
        : base(host, descriptors)
    {
        // icon to use
        iconIndex = ImageSources.ImageIndex.RaspberryPi;
    }

    /// <summary>
    /// Collects child nodes and moves the default binding out of the list
    /// </summary>
    /// <param name="children"></param>
    /// <param name="descriptors"></param>
    /// <param name="allSubprojects"></param>
    /// <param name="bindings"></param>
    protected override void CollectChildren(List<BindingContext> children, BindingDescriptors descriptors, Dictionary<string, VsDiscovery.VisualStudioInstance> allSubprojects, ref BindingDescriptors.PropertyBinding[] bindings)
    {
        // Base collection runs on the full array first; the default binding is removed only
        // afterwards, so the base call still sees it.
        base.CollectChildren(children, descriptors, allSubprojects, ref bindings);

        // find default pi config
        BindingDescriptors.PropertyBinding defaultBinding = bindings.FirstOrDefault(binding => HostControl.IsDefaultBinding(binding));
        // With no default binding, the array is left unchanged and no extra child is added. Only
        // the first default binding is moved; any later ones stay in the list.
        if (defaultBinding != null)
        {
            // remove the default config from the list and show it as a child
            bindings = bindings.Where(binding => binding != defaultBinding).ToArray();
            children.Add((BindingContext)defaultBinding);
        }
    }
}
