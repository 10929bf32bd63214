using System.Collections.Generic;
using VisualGDBExpressions;

/// <summary>
/// The children of one expression of the IDE's watch and locals views, read from its child
/// provider on first use and kept, so that pages asked for again are not read again.
/// </summary>
internal class ChildCache
{
	readonly IExpressionChildProvider m_Provider;
	readonly Dictionary<int, IExpression> m_Children = new Dictionary<int, IExpression>();
	int m_Count = -1;

	public ChildCache(IExpression expression)
	{
		m_Provider = expression?.Children;
	}

	public bool HasChildren => m_Provider != null && m_Provider.ChildrenAvailable;

	/// <summary>
	/// The number of children; 0 when the expression has none.
	/// </summary>
	public int Count
	{
		get
		{
			if (m_Count < 0)
			{
				if (!HasChildren)
					m_Count = 0;
				else
				{
					m_Count = m_Provider.QueryChildrenCount(out ExpressionChildRange children);
					Store(children);
				}
			}
			return m_Count;
		}
	}

	public IExpression GetChild(int index)
	{
		var children = GetChildren(index, 1);
		return children.Length > 0 ? children[0] : null;
	}

	/// <summary>
	/// The children from first on, at most count of them; fewer when the provider gives fewer.
	/// </summary>
	public IExpression[] GetChildren(int first, int count)
	{
		if (first + count > Count)
			count = Count - first;
		if (count <= 0)
			return new IExpression[0];

		int missing = first;
		while (missing < first + count && m_Children.ContainsKey(missing))
			missing++;
		if (missing < first + count)
			Store(m_Provider.QueryChildren(missing, first + count - missing));

		var result = new List<IExpression>();
		for (int i = first; i < first + count && m_Children.TryGetValue(i, out IExpression child); i++)
			result.Add(child);
		return result.ToArray();
	}

	void Store(ExpressionChildRange range)
	{
		if (range?.Children == null)
			return;
		for (int i = 0; i < range.Children.Count; i++)
			m_Children[range.FirstChildIndex + i] = range.Children[i];
	}
}
