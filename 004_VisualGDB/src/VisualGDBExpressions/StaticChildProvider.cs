using System;
using System.Collections.Generic;
using System.Linq;

namespace VisualGDBExpressions
{
    /// <summary>
    /// Children that are all known up front.
    /// </summary>
    public class StaticChildProvider : IExpressionChildProvider
    {
        readonly List<IExpression> _Children;

        public StaticChildProvider(List<IExpression> children)
        {
            _Children = children ?? new List<IExpression>();
        }

        public bool ChildrenAvailable => _Children.Count > 0;

        public ExpressionChildRange QueryChildren(int firstChild, int childCount)
        {
            int first = Math.Max(0, Math.Min(firstChild, _Children.Count));
            return new ExpressionChildRange { FirstChildIndex = first, Children = _Children.Skip(first).Take(Math.Max(0, childCount)).ToList() };
        }

        /// <summary>
        /// The children exist already, so they come back with the count.
        /// </summary>
        public int QueryChildrenCount(out ExpressionChildRange optionalChildren)
        {
            optionalChildren = new ExpressionChildRange { FirstChildIndex = 0, Children = _Children.ToList() };
            return _Children.Count;
        }
    }
}
