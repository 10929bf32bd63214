
namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.VisualWatch
{
    public interface IGraphExpressionEvaluator
    {
        /// <summary>
        /// Type sizes are taken from the GdbSession2 session state.
        /// </summary>
        GdbSession2.SessionState BuiltinTypeSizes { get; }
    }
}
