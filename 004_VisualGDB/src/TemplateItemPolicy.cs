/// <summary>
/// Picks a view node for a project item when the build input is a TemplateHost, testing page
/// requests, then image group requests, then project nodes, and otherwise defers to the base
/// policy.
/// </summary>
class TemplateItemPolicy : ItemPolicy
{
    public override IViewNode CreateView(BuildInput input, ProjectItem item)
    {
        TemplateHost n = input as TemplateHost;

        if (n != null)
        {
            if (item is PageRequest)
            {
                PageRequest el = (PageRequest)item;
                // A page request that fails this check falls through to the later type tests
                // instead of returning.
                if (TemplateHost.o(el))
                    return new PageView(n, el);
            }

            ProjectNodeBase<BuildInput, ImageCatalog.ImageIndex, ProjectNode>.ImageGroupRequest el1 = item as ProjectNodeBase<BuildInput, ImageCatalog.ImageIndex, ProjectNode>.ImageGroupRequest;
            // The group view receives this policy itself.
            if (el1 != null)
                return new GroupView(input, el1, this);

            ProjectNode el2 = item as ProjectNode;
            if (el2 != null)
                return new ItemView(n, el2);
        }

        return base.CreateView(input, item);
    }
}
