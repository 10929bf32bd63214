/*
 * Shows a project's extra build outputs as a folder node in the tree, labelled with the project's
 * name and listing only the outputs that are not hidden.
 */
using System.Collections.Generic;
using System.Linq;

class AdditionalOutputsNode : CollectionNode<CMakeModel.OutputContainer>
{
    public AdditionalOutputsNode(TreeContext context, CMakeModel.OutputContainer container) :
        base(context, "Additional Outputs", TreeIcons.ImageIndex.Folder_Output_Closed, TreeIcons.ImageIndex.Folder_Output_Open, container)
    {
        NodeUri = new ProjectUri("cmake://" + container.Project?.Token + "/outputs");
    }

    protected override string GetLabel(CMakeModel.OutputContainer container)
    {
        return container.Project?.Definition.name;
    }

    protected override IEnumerable<ITreeElement> GetChildren(CMakeModel.OutputContainer container)
    {
        return container.Outputs.Where(o => !o.IsHidden).Cast<ITreeElement>();
    }
}
