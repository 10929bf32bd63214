
namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.VisualWatch
{
    public interface IGraphExpressionEvaluator
    {
        /// <summary>
        /// Type sizes are the primitive type sizes of the GDB session.
        /// </summary>
        GdbSession2.PrimitiveTypeSizes BuiltinTypeSizes { get; }
    }
}
