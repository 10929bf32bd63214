using System.Collections.Generic;

/// <summary>
/// The watched expressions of one view (the values attached to a line) as a tree. A node's value
/// is read when the view presents it, once per stop of the program.
/// </summary>
public class ExpressionCollection
{
	readonly HashSet<DebugExpressionNode> _Evaluated = new HashSet<DebugExpressionNode>();

	public NodeFilterManager<DebugExpressionNode> Model { get; } = new NodeFilterManager<DebugExpressionNode>(false);

	public ExpressionCollection(ExpressionContext context, IEnumerable<string> expressions)
	{
		foreach (var expression in expressions)
			Model.Nodes.Add(new DebugExpressionNode(context, expression));
		// A new stop makes every value stale; each is read again when it is next presented.
		context.Debugger.DebugContextEvent += (s, e) =>
		{
			if (e is FlagEventArgs.Empty2)
				lock (_Evaluated)
					_Evaluated.Clear();
		};
	}

	public void OnNodesPresented(DebugExpressionNode[] nodes)
	{
		foreach (var node in nodes)
		{
			bool stale;
			lock (_Evaluated)
				stale = _Evaluated.Add(node);
			if (stale)
				node.Evaluate();
		}
	}
}
