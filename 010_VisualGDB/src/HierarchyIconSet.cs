using System;
using System.Collections.Generic;

/// <summary>
/// The icons of a project tree as the IDE's hierarchy shows them: one per public static field of
/// IconType (the enum that the tree's nodes name in their IconPair), and the image list the
/// hierarchy made of them, kept with the set so that it is made once for all projects of a kind.
/// </summary>
public class HierarchyIconSet
{
	static readonly Dictionary<Type, HierarchyIconSet> s_Sets = new Dictionary<Type, HierarchyIconSet>();

	public readonly Type IconType;
	object _ImageList;

	HierarchyIconSet(Type iconType)
	{
		IconType = iconType;
	}

	/// <summary>
	/// The one set of the given icon enum.
	/// </summary>
	public static HierarchyIconSet Get(Type iconType)
	{
		lock (s_Sets)
		{
			if (!s_Sets.TryGetValue(iconType, out var set))
				s_Sets[iconType] = set = new HierarchyIconSet(iconType);
			return set;
		}
	}

	/// <summary>
	/// The image list made of the set (null before it is made).
	/// </summary>
	public object GetCachedImageList() => _ImageList;

	public void SetCachedImageList(object imageList) => _ImageList = imageList;
}
