public partial class GdbSession2 : GdbSession
{
    /// <summary>
    /// The child count of a GDB variable object, from the "numchild" field of a -var-create,
    /// -var-list-children or -var-info-num-children reply.
    /// </summary>
    public class VariableResult
    {
        public readonly int ChildCount;

        public VariableResult(MiOutput.MiTuple info)
        {
            ChildCount = info != null ? info.GetInt("numchild", -1) : -1;
        }

        /// <summary>
        /// A reply without a child count is asked again with -var-info-num-children.
        /// </summary>
        public bool NeedsRefresh
        {
            get { return ChildCount < 0; }
        }
    }
}
