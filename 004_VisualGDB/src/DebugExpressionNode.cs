using System;
using System.Collections.Generic;
using VisualGDBExpressions;

/// <summary>
/// One row of an expression view: a watched expression, or a child of one. Its value is read
/// through the context's evaluator when Evaluate runs (the views do that for the rows they
/// present); ValidValueLoaded is raised each time a value was read, and Previews then holds the
/// ways to look at it in detail.
/// </summary>
public class DebugExpressionNode : TreeNodeBase3<DebugExpressionNode>
{
	readonly ExpressionContext _Context;
	readonly string _ExpressionText;

	public IExpression Expression { get; private set; }
	public ExpressionPreviews Previews { get; private set; }
	public string ValueText { get; private set; }

	public event Action ValidValueLoaded;

	public DebugExpressionNode(ExpressionContext context, string expressionText) : base(expressionText)
	{
		_Context = context;
		_ExpressionText = expressionText;
	}

	DebugExpressionNode(ExpressionContext context, IExpression child) : base(child.ShortName)
	{
		_Context = context;
		SetExpression(child);
	}

	/// <summary>
	/// A child node keeps the expression it was listed with; a watched expression is created again
	/// in the current frame.
	/// </summary>
	public void Evaluate()
	{
		if (_ExpressionText == null)
		{
			SetExpression(Expression);
			return;
		}
		var evaluator = _Context.CreateEvaluator();
		SetExpression(evaluator?.CreateExpression(_ExpressionText));
	}

	void SetExpression(IExpression expression)
	{
		Expression = expression;
		var value = expression?.Value;
		ValueText = value?.ToString(_Context.FormattingOptions);
		Previews = value == null ? null : new ExpressionPreviews(new DebuggerValueNode(expression));
		OnPropertyChanged(nameof(ValueText));
		OnPropertyChanged(nameof(Previews));
		if (value != null)
			ValidValueLoaded?.Invoke();
	}

	protected override void LoadInitialChildren(IObservableList<DebugExpressionNode> target)
	{
		var provider = Expression?.Children;
		if (provider == null || !provider.ChildrenAvailable)
			return;
		int count = provider.QueryChildrenCount(out var range);
		if (range == null || range.Children == null || range.Children.Count < count)
			range = provider.QueryChildren(0, count);
		foreach (var child in range?.Children ?? new List<IExpression>())
			if (child != null)
				target.Add(new DebugExpressionNode(_Context, child));
	}
}
