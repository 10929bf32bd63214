namespace BSPEngine
{
    /// <summary>
    /// The Makefile variable syntax, and %NAME% with no path transformers (what the host's
    /// project import service expands).
    /// </summary>
    public enum VariableExpansionSyntax
    {
        Makefile,
        PercentSignsWithoutPathTransformers
    }

    /// <summary>
    /// Expands environment variables in strings.
    /// </summary>
    public interface IVariableExpander
    {
        /// <summary>
        /// Expands all variables in the string.
        /// </summary>
        string ExpandVariables(string str);
    }


    /// <summary>
    /// Standard warning sink for non-fatal errors.
    /// </summary>
    public interface IWarningSink
    {
        /// <summary>
        /// Logs a non-fatal problem and lets the operation continue.
        /// </summary>
        void LogWarning(string warning);
    }
}
