using System;

namespace CppEngine.Statements
{
    [Flags]
    public enum TemplateParseFlags
    {
        None = 0,
        /// <summary>
        /// '&lt;' and '&gt;' enclose the group like brackets, as in a template parameter list.
        /// </summary>
        AlwaysEnclose = 1,
    }
}
