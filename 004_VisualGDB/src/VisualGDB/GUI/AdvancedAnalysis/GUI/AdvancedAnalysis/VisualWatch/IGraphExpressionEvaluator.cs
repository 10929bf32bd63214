using VisualGDB.BuiltinTypes;
using VisualGDB.ExpressionEvaluation;
using VisualGDB.RawDataAccess;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.VisualWatch
{
    public interface IGraphExpressionEvaluator
    {
        /// <summary>
        /// Type sizes are taken from the GdbSession2 session state.
        /// </summary>
        GdbSession2.PrimitiveTypeSizes BuiltinTypeSizes { get; }
    }
}
