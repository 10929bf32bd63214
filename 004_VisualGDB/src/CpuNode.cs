/*
 * Shows one CPU domain group of a parsed Vitis workspace as a tree node. Its label and its "CPU"
 * property page both come from the group's CPU name, and its children are the group's domains,
 * copied into an array when they are loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx;

class CpuNode : BackendItemBase<ParsedVitisWorkspace.DomainGroup>
{
    public CpuNode(BackendContext settings, ParsedVitisWorkspace.DomainGroup obj) : base(settings, obj, true)
    {
        IconIndex = ImageCatalog.ImageIndex.Chip;
    }

    protected override void UpdateFromDomainGroup(ParsedVitisWorkspace.DomainGroup obj)
    {
        // A group with a null CPU name is labelled "???", while the browse property Name stays
        // null.
        DisplayName = obj.CPUName ?? "???";
    }

    public class BrowseObjectImpl : BrowseObjectBase<CpuNode>
    {
        public string Name => Object?.CPUName;


        public BrowseObjectImpl(CpuNode item) : base(item)
        {
        }
    }

    protected override BrowseObject CreateBrowseObject()
    {
        return new BrowseObjectImpl(this).Annotate(ObjectPropertyName, "CPU");
    }

    protected override IEnumerable<ChildNode> LoadChildren(ParsedVitisWorkspace.DomainGroup obj)
    {
        return obj.Domains.ToArray();
    }
}
