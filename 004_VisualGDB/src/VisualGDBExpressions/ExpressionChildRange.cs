using System.Collections.Generic;

namespace VisualGDBExpressions
{
    /// <summary>
    /// A run of consecutive children of an expression, starting at <see cref="FirstChildIndex"/>.
    /// </summary>
    public class ExpressionChildRange
    {
        public int FirstChildIndex;
        public List<IExpression> Children;
    }
}
