/*
 * Regroups a node's child items after the base grouping: packages first, then plain package
 * sources, test frameworks and all other items, each in its original order.
 */
using System.Collections.Generic;
using System.Linq;

class ItemGroupSorter : ItemSorterBase
{
	public ItemGroupSorter(BuildInput input, SeparatorNode separator)
		: base(input, separator)
	{
	}

	protected override void GroupItemsByKind(ref IEnumerable<ProjectItem> items)
	{
		base.GroupItemsByKind(ref items);
		var packages = new List<ProjectItem>();
		var sources = new List<ProjectItem>();
		var testFrameworks = new List<ProjectItem>();
		var others = new List<ProjectItem>();

		foreach (var item in items)
		{
			var content = (item as ItemWrapper)?.Node?.Content;
			if (content is BspInfo)
				packages.Add(item);
			else if (content is TestFrameworkInfo)
				testFrameworks.Add(item);
			else if (content is BspSourceInfo && !(content is BspReferenceInfo))
				sources.Add(item);
			else
				others.Add(item);
		}

		// Any package drops the plain sources, so one package and two sources yield only the
		// package.
		if (packages.Count > 0)
			sources.Clear();

		// With neither packages nor test frameworks, the base order stands.
		if (packages.Count > 0 || testFrameworks.Count > 0)
			items = packages.Concat(sources).Concat(testFrameworks).Concat(others);
	}
}
