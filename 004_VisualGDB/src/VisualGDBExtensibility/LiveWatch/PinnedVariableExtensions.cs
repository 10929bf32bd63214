namespace VisualGDBExtensibility.LiveWatch
{
    public static class PinnedVariableExtensions
    {
        /// <summary>
        /// Follows a dotted member path, e.g. "mem.common"; null if any member on the way is
        /// missing.
        /// </summary>
        public static IPinnedVariable LookupChildRecursively(this IPinnedVariable variable, string path)
        {
            foreach (var name in path.Split('.'))
            {
                if (variable == null)
                    return null;
                variable = variable.LookupSpecificChild(name);
            }
            return variable;
        }
    }
}
