/*
 * Reorders item groups after the base sort: items whose f.u is a bi3.f come first, then other
 * bi3.j (not bi3.h), then bi3.l, then the rest. Relative order is kept within each bucket.
 */
using System.Collections.Generic;
using System.Linq;
using VisualGDB;

class ItemGroupSorter : SourceItemSorterBase
{
    public ItemGroupSorter(ProjectHost host, wt.LinkItem link) : base(host, link)
    {
    }

    protected override void SortItemGroups(ref IEnumerable<TreeItem> items)
    {
        base.SortItemGroups(ref items);

        var bspReferences = new List<TreeItem>();
        var frameworks = new List<TreeItem>();
        var testFrameworks = new List<TreeItem>();
        var others = new List<TreeItem>();

        foreach (var item in items)
        {
            var extension = (item as wt.c)?.f?.u;
            if (extension is bi3.f)
                bspReferences.Add(item);
            else if (extension is bi3.l)
                testFrameworks.Add(item);
            else if (extension is bi3.j && !(extension is bi3.h))
                frameworks.Add(item);
            else
                others.Add(item);
        }

        // When any bi3.f item exists, the plain framework bucket is dropped from the output, not
        // just moved.
        if (bspReferences.Count > 0)
            frameworks.Clear();

        // With neither bi3.f nor bi3.l items, the base order is left as it was.
        if (bspReferences.Count > 0 || testFrameworks.Count > 0)
            items = bspReferences.Concat(frameworks).Concat(testFrameworks).Concat(others);
    }
}
