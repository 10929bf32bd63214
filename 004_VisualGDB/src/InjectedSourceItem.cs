/*
 * Project tree node that, for a bi3.b extension whose flag a is set and whose c is non-null,
 * inserts that c among its children just after the first wt.LinkItem, or at index 0 when there is
 * none.
 */
using System.Collections.Generic;
using System.Linq;
using VisualGDB;

class InjectedSourceItem : ProjectItemBase, ww5
{
    public InjectedSourceItem(ProjectHost host, wt.BuildTarget target, bool flag = false) : base(host, target, flag)
    {
    }

    protected override void AddExtraSources(ref IEnumerable<TreeItem> items)
    {
        base.AddExtraSources(ref items);

        bi3.b framework;
        if ((framework = base.b.u as bi3.b)?.a == true && ((bi3.k)framework).c != null)
        {
            var list = items.ToList();

            int headerIndex = 0;
            for (int i = 0; i < list.Count; i++)
                if (list[i] is wt.LinkItem)
                {
                    headerIndex = i + 1;
                    break;
                }

            list.Insert(headerIndex, ((bi3.k)framework).c);
            items = list;
        }
    }
}
